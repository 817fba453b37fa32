// Stand-in for the app server, which can't be had here. It serves the session contract
// IAppServerService over net.tcp, with its data in an in-memory SQLite database filled from
// seed.sql, so that KNmCppen's calls do real work against it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using AppServerBridge.ServiceReference;
using KactusDiscovery;
using Mono.Data.Sqlite;

namespace AppServer
{
    /// <summary>
    /// Una instancia por sesión. El despachador de Mono solo envía el texto de una FaultException
    /// con IncludeExceptionDetailInFaults
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorAplicaciones : IAppServerService
    {
        private static readonly object bloqueo = new object();
        private static SqliteConnection conexion;

        /// <summary>
        /// Usuario que inició la sesión con ProgramLogin
        /// </summary>
        private string usuario;

        /// <summary>
        /// AppServer.exe host:puerto servicio
        /// </summary>
        public static void Main(string[] args)
        {
            ServiceHost host = Abrir(args[0], args[1]);
            Console.WriteLine(host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Abre el servicio en net.tcp://{direccion}/{servicio}
        /// </summary>
        public static ServiceHost Abrir(string direccion, string servicio)
        {
            ServiceHost host = new ServiceHost(typeof(ServidorAplicaciones));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://" + direccion + "/" + servicio);
            SerializadorTiposConocidos.Aplicar(endpoint);
            host.Open();
            const BindingFlags privado = BindingFlags.NonPublic | BindingFlags.Instance;
            IChannelListener transacciones = ((ChannelDispatcher)host.ChannelDispatchers[0]).Listener;
            object oyente = transacciones.GetType().GetField("inner_listener", privado).GetValue(transacciones);
            oyente.GetType().GetField("accepted_channels", privado).SetValue(oyente, new SinRegistro<IDuplexSessionChannel>());
            return host;
        }

        /// <summary>
        /// Registro de sesiones para el oyente net.tcp de Mono, que no guarda ninguna. Al aceptar
        /// una conexión, ese oyente recorre las sesiones que registró, y si una acaba de cerrar su
        /// socket o tiene el mismo puerto remoto, descarta la conexión nueva sin cerrarla: el cliente
        /// espera para siempre la respuesta a su preámbulo. Las sesiones las sigue cerrando el despachador
        /// </summary>
        private class SinRegistro<T> : SynchronizedCollection<T>
        {
            protected override void InsertItem(int index, T item) { }
        }

        #region Base de datos
        /// <summary>
        /// Ejecuta una sentencia con sus valores como parámetros @1, @2, … y devuelve sus filas
        /// </summary>
        private static List<object[]> Ejecutar(string sql, IEnumerable<object> valores, out int cambios)
        {
            lock (bloqueo)
            {
                if (conexion == null)
                {
                    conexion = new SqliteConnection("Data Source=:memory:");
                    conexion.Open();
                    using (SqliteCommand semilla = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.sql")), conexion))
                        semilla.ExecuteNonQuery();
                }
                using (SqliteCommand comando = new SqliteCommand(sql, conexion))
                {
                    int i = 0;
                    foreach (object valor in valores)
                        comando.Parameters.AddWithValue("@" + ++i, valor);
                    List<object[]> filas = new List<object[]>();
                    try
                    {
                        using (SqliteDataReader lector = comando.ExecuteReader())
                        {
                            while (lector.Read())
                            {
                                object[] fila = new object[lector.FieldCount];
                                lector.GetValues(fila);
                                filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                            }
                            cambios = lector.RecordsAffected;
                        }
                    }
                    catch (SqliteException ex) { throw new FaultException(ex.Message); }
                    return filas;
                }
            }
        }

        private static List<object[]> Ejecutar(string sql, params object[] valores)
        {
            int cambios;
            return Ejecutar(sql, valores, out cambios);
        }

        /// <summary>
        /// Devuelve el nombre de la tabla entre comillas, si el proveedor es una tabla de la base
        /// </summary>
        private static string Tabla(string proveedor)
        {
            if (Ejecutar("select name from sqlite_master where type = 'table' and name = @1", proveedor).Count == 0)
                throw new FaultException("Proveedor desconocido: " + proveedor);
            return "\"" + proveedor + "\"";
        }

        /// <param name="tabla">nombre de la tabla que devuelve Tabla</param>
        private static object[] Columnas(string tabla)
        {
            return Ejecutar("pragma table_info(" + tabla + ")").Select(c => c[1]).ToArray();
        }

        /// <summary>
        /// Consulta de las filas del proveedor, a la que se añade la condición sobre su primera columna
        /// </summary>
        private static string ConsultaPorClave(string proveedor)
        {
            string tabla = Tabla(proveedor);
            return "select * from " + tabla + " where \"" + Columnas(tabla)[0] + "\"";
        }

        /// <summary>
        /// Los parámetros @1, @2, … de cada valor, separados por comas
        /// </summary>
        private static string Marcadores(object[] valores)
        {
            return string.Join(", ", valores.Select((v, i) => "@" + (i + 1)));
        }

        /// <summary>
        /// Ejecuta pDataIN[0] con los demás elementos como parámetros
        /// </summary>
        private static int EjecutarSolicitud(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[0];
            if (string.IsNullOrEmpty((string)pDataIN[0]))
                return 0;
            int cambios;
            List<object[]> filas = Ejecutar((string)pDataIN[0], pDataIN.Skip(1), out cambios);
            pDataOUT = filas.ToArray<object>();
            return filas.Count > 0 ? filas.Count : Math.Max(cambios, 0);
        }

        private void Sesion()
        {
            if (usuario == null)
                throw new FaultException("Sesión no iniciada");
        }
        #endregion

        #region Metodos
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            List<object[]> filas = Ejecutar("select usuario, nombre, empresa from usuarios where usuario = @1 and clave = @2", pDataIN[0], pDataIN[1]);
            if (filas.Count == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            usuario = (string)filas[0][0];
            pDataOUT = filas[0];
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            return EjecutarSolicitud(pDataIN, out pDataOUT);
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            Ejecutar("insert into salidas (usuario, programa, fecha) values (@1, @2, @3)", usuario, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pArrPrograma.Select(codigo => Ejecutar("select ruta || nombre from smrecursos where codigo = @1", codigo).Select(f => f[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            int cambios;
            Ejecutar("insert or ignore into empresas (codigo, nombre) values (@1, @2)", pDataIN, out cambios);
            return cambios;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            if (Ejecutar("select codigo from empresas where codigo = @1", pDataIN[0]).Count == 0)
                throw new FaultException("Empresa no existe: " + pDataIN[0]);
            Ejecutar("update usuarios set empresa = @1 where usuario = @2", pDataIN[0], usuario);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            pStError = "";
            try { EjecutarSolicitud(pDataIN, out pDataOUT); return 0; }
            catch (FaultException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
        #endregion

        #region Interfaz Appserver
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion();
            string tabla = Tabla(ProviderName);
            List<object> mensajes = new List<object>();
            ErrorCount = 0;
            foreach (object[] fila in (object[])Delta)
            {
                try { Ejecutar("insert into " + tabla + " values (" + Marcadores(fila) + ")", fila); }
                catch (FaultException ex)
                {
                    mensajes.Add(ex.Message);
                    if (++ErrorCount > MaxErrors && MaxErrors >= 0)
                        break;
                }
            }
            return ErrorCount == 0 ? null : mensajes.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            string sql = CommandText != "" ? CommandText : "select * from " + Tabla(ProviderName);
            object[] filas = Ejecutar(sql, Params).Take(Count >= 0 ? Count : int.MaxValue).ToArray<object>();
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return Ejecutar(ConsultaPorClave(ProviderName) + " in (" + Marcadores(Data) + ")", Data).ToArray<object>();
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return Ejecutar("select name from sqlite_master where type = 'table' order by name").Select(f => f[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            return Columnas(Tabla(ProviderName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            return Ejecutar(ConsultaPorClave(ProviderName) + " = @1", Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            Ejecutar(CommandText, Params as object[] ?? new object[] { Params });
        }
        #endregion
    }
}
