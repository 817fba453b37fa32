using System;
using System.Runtime.InteropServices;
using KactusDiscovery;

using System.ServiceModel;
using AppServerBridge.ServiceReference;

namespace KNmCppenBD
{
    /// <summary>
    /// This GUID identifies the COM interface to the desktop client. If it or the member order
    /// changes, clients built against the old layout stop binding.
    /// </summary>
    [Guid("CC8C2E79-5F45-4561-A195-5D2AF262AF64")]
    [ComVisible(true)]
    public interface IKNmCppen
    {
        void Set_Appserver(String pStDireccion, String pStServicio);

        Int32 ProgramLogin(System.Object p_data_in, out System.Object p_data_out, out System.String p_txtError);
        /// <summary>
        /// pDataIN may be DBNull, which is sent as a single empty string.
        /// </summary>
        Int32 Generic(System.Object pDataIN, out System.Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(System.String pStCodProg);
        void BuscarPathProgramaArreglo(System.Object pArrPrograma, System.String pStParams, System.String pStTipUsua, System.String pStCodUsua, out System.Object pDataOUT);
        Int32 GenerarRMT(System.Object pDataIN);
        void AsignaEmpresa(System.Object pDataIN);
        /// <summary>
        /// A dropped connection is retried once after a new login, which replays the last
        /// ProgramLogin request. A timeout is not retried, as the server may have run the request.
        /// </summary>
        Int32 EjecutarSQL(System.Object pDataIN, out System.Object pDataOUT, out System.String pStError);
    }

    /// <summary>
    /// The class GUID and ProgId are how the client creates this object. AutoDual also exposes the
    /// class's own members, so their order is part of the COM contract too.
    /// </summary>
    [Guid("72BBF09D-FD4D-4AB1-A7DA-68FC7C7CE273"), ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmCppenBD.KNmCppen")]
    public class KNmCppen : IKNmCppen, IDisposable, Midas.IAppServer
    {
        #region Variables
        private IAppServerService com;
        /// <summary>
        /// This text is shown to the user for timeouts and for connection failures that are not
        /// retried. It tells them to sign in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Variables que se utilizan para poder invocar el mismo servicio
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        private string g_Direccion;
        private string g_Servicio;
        #endregion

        #region Constructor
        /// <summary>
        /// COM creation requires a public parameterless constructor. The channel only exists after
        /// Set_Appserver.
        /// </summary>
        public KNmCppen() { }

        /// <summary>
        /// Se invoca el servicio nuevamente
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(this.g_Direccion, this.g_Servicio);
            Int32 liValor = ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror);
            // Only a return of 1 counts as a failed login here. A communication or timeout failure
            // inside ProgramLogin returns 0, so it does not throw at this point.
            if (liValor == 1)
                throw new COMException(this.g_Txterror);

        }

        /// <summary>
        /// Se enecargo de manejar el acceso al servidor
        /// </summary>
        /// <param name="pStDireccion"></param>
        /// <param name="pStServicio"></param>
        public void Set_Appserver(String pStDireccion, String pStServicio)
        {
            g_Direccion = pStDireccion;
            g_Servicio = pStServicio;
            com = new ServiceWrapper<IAppServerService>(pStDireccion, pStServicio).Channel;
        }
        #endregion

        #region Interfaz Appserver
        /// <summary>
        /// Applique las tablas temporal y las aplica a la base de datos
        /// </summary>
        /// <param name="ProviderName">Nombre de la tabla, que se le aplicará para insertar los registros modificados</param>
        /// <param name="Delta">CDS que contiene los registros y sus modificaciones</param>
        /// <param name="MaxErrors"></param>
        /// <param name="ErrorCount"></param>
        /// <param name="OwnerData"></param>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object objRetorno;

            try
            {
                // A null result is returned as DBNull.Value so the COM caller receives a variant
                // it can test, not an empty reference.
                objRetorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (objRetorno == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return objRetorno;
                }
            }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                object objRetorno2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (objRetorno2 == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return objRetorno2;
                }
            }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Carga el CDS con los datos de acuerdo a la consulta enviada
        /// </summary>
        /// <param name="ProviderName">Nombre de la tabla, que se le aplicará para insertar los registros modificados</param>
        /// <param name="Count"></param>
        /// <param name="RecsOut"></param>
        /// <param name="Options"></param>
        /// <param name="CommandText">Consulta que se desea ejecutar</param>
        /// <param name="Params"></param>
        /// <param name="OwnerData"></param>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";
            // DBNull is replaced by "", which the next step wraps. For example, DBNull becomes {
            // "" } and a single value 5 becomes { 5 }, while an object[] is passed through as is.
            if (Params is DBNull)
                Params = "";

            Object[] Params_;

            if (Params is object[])
                Params_ = (object[])Params;
            else
                Params_ = new object[] { Params };

            try
            {
                object objRecord = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_, ref OwnerData);
                // The caller's Params is reset to "" after the call. Any values the server writes
                // back into Params_ are not returned through Params.
                Params = "";
                return objRecord;
            }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                object objRecord2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_, ref OwnerData);
                Params = "";
                return objRecord2;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object objRecord3 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_, ref OwnerData);
                Params = "";
                return objRecord3;
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Envía una solicitud de datos al proveedor indicado
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="Data"></param>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] _Data;

            // Anything other than DBNull must already be an object[]; DBNull is sent as { "" }.
            if (!(Data is DBNull))
                _Data = (object[])Data;
            else
                _Data = new object[] { "" };

            try
            {
                return com.AS_DataRequest(ProviderName, _Data);
            }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, _Data);
            }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Obtiene los nombres de los proveedores del servidor
        /// </summary>
        public object AS_GetProviderNames()
        {
            try { return com.AS_GetProviderNames(); }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Carga el CDS con los datos de la consulta del procedimiento almacenado enviada
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="OwnerData"></param>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try { return com.AS_GetParams(ProviderName, ref OwnerData); }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Envía una solicitud de fila al proveedor indicado
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="Row"></param>
        /// <param name="RequestType"></param>
        /// <param name="OwnerData"></param>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try { return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Ejecuta un sql determinado
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="CommandText"></param>
        /// <param name="Params"></param>
        /// <param name="OwnerData"></param>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            // This call is never retried. Every failure, a dropped connection included, is turned
            // into a COMException.
            try { com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData); }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        #endregion

        #region Metodos
        //Ingresa al programa y evalua de que el Servidor esta activo
        public Int32 ProgramLogin(System.Object p_data_in, out System.Object p_data_out, out System.String p_txtError)
        {
            // The request is stored before the call, so a later reconnect replays it even when
            // this call fails. Communication and timeout errors return 0, put the text in
            // p_txtError and set p_data_out to the integer 0 instead of throwing, so the client
            // must check the return value.
            try { this.g_data_in = p_data_in; object[] respuesta; Int32 liValor = com.ProgramLogin((object[])p_data_in, out respuesta, out p_txtError); p_data_out = respuesta; return liValor; }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { p_data_out = 0; p_txtError = ex.Message; return 0; }
            catch (TimeoutException ex) { p_data_out = 0; p_txtError = ex.Message; return 0; }
            catch (Exception ex) { throw new COMException(ex.Message); } 
        }

        public Int32 Generic(System.Object pDataIN, out System.Object pDataOUT)
        {
            Object[] solicitud;
            // DBNull from the client is sent as { "" }; any other value must be an object[].
            if (pDataIN is DBNull)
                solicitud = new object[] { "" };
            else
                solicitud = (Object[])pDataIN;
            
            try { object[] respuesta; Int32 liValor = com.Generic(solicitud, out respuesta); pDataOUT = respuesta; return liValor; }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Busca la fecha del servidor, para pintarlo en la barra de status
        /// </summary>
        /// <returns></returns>
        public DateTime BuscarFechaServidor()
        {
            // Not retried, so the status bar date fails with the inactivity Message when the
            // session has expired.
            try { return com.BuscarFechaServidor(); }

            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Actualiza la tabla en el registro de salida, ciertas variables que son necesarias después en otros reportes
        /// </summary>
        /// <param name="pStCodProg">Codigo del proceso seleccionado en el menu</param>
        public void ActualizarSalidas(String pStCodProg)
        {
            try { com.ActualizarSalidas(pStCodProg); }

            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Busca en la tabla smrecursos, el path del reporte mas el nombre con el reporte que se desea ver
        /// </summary>
        /// <param name="pArrPrograma">codigo del reporte a buscar su path</param>
        /// <param name="pStParams"></param>
        /// <param name="pStTipUsua">variable q indica el tipo de usuario de la aplicacion</param>
        /// <param name="pStCodUsua">codigo del usuario de la aplicacion</param>
        /// <param name="pDataOUT">Path devuelvo con el nombre de la tabla desde donde se arma el reporte</param>
        public void BuscarPathProgramaArreglo(System.Object pArrPrograma, System.String pStParams, System.String pStTipUsua, System.String pStCodUsua, out System.Object pDataOUT)
        {
            // pArrPrograma must be an object[]; any other type ends in the general handler as an
            // InvalidCastException text.
            try { object[] respuesta; com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out respuesta); pDataOUT = respuesta; }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Generar la empresa por defecto
        /// </summary>
        /// <param name="pDataIN"></param>
        public Int32 GenerarRMT(System.Object pDataIN)
        {
            // pDataIN must be an object[]. The server's integer result is passed through
            // unchanged.
            try { return com.GenerarRMT((object[])pDataIN); }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// Colocar la empresa por defecto en la sesion del usuario
        /// </summary>
        /// <param name="pDataIN"></param>
        public void AsignaEmpresa(System.Object pDataIN)
        {
            // pDataIN must be an object[]. There is no retry, so an expired session reports the
            // inactivity Message.
            try { com.AsignaEmpresa((object[])pDataIN); }
            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message); }
            catch (CommunicationException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public Int32 EjecutarSQL(System.Object pDataIN, out System.Object pDataOUT, out System.String pStError)
        {
            // The cast sits inside the try, so a non-array input is reported through the general
            // handler, not as a connection failure.
            try { object[] respuesta; Int32 valor = com.EjecutarSQL((object[])pDataIN, out respuesta, out pStError); pDataOUT = respuesta; return valor;}

            catch (System.ServiceModel.FaultException ex) { throw new COMException(ex.Message);  }
            catch (CommunicationException)
            {
                // Reconnects and logs in again, then repeats the SQL request once. The repeated
                // call sits outside the try, so its own failure is not wrapped.
                InicializaServer();
                object[] respuesta2;
                Int32 valor2 = com.EjecutarSQL((object[])pDataIN, out respuesta2, out pStError);
                pDataOUT = respuesta2;
                return valor2;
            }
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // A channel that was never created (no Set_Appserver) needs no cleanup.
            if (this.com != null)
            {
                // A faulted WCF channel cannot be closed gracefully, because Close throws in that
                // state, so it is aborted instead. Otherwise Close lets the session end normally.
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                    ((IClientChannel)this.com).Abort();
                else
                    ((IClientChannel)this.com).Close();
            }
        }
        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        { 
        }
    }

}
