/*
 * Runs KNmCppen against the AppServer host that Servidor opens in this process, and checks how
 * calls behave once the session is gone, how COM-style inputs are converted, and how failures
 * reach the caller as COMException messages. Servidor.Reiniciar aborts the host and opens a new
 * one at the same address, so a client's open session stops working while the client object itself
 * survives. The SQLite connection in ServidorAplicaciones is static, so data written before a
 * restart is still there after it; that is what lets the changed password in
 * Login_repetido_rechazado take effect.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace KNmCppenBD.Tests
{
    /// <summary>
    /// Las reglas sobre las que descansan las llamadas de KNmCppen: reconexión con el login
    /// repetido, conversión de sus entradas COM y paso de cada falla a COMException
    /// </summary>
    public class ReglasTests
    {
        /// <summary>
        /// Text expected in the COMException when a call is not retried after the session is lost;
        /// it is checked with Contains, so it may be part of a longer message.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado";

        [Fact]
        public void Reconecta_y_repite_el_login()
        {
            // DBNull.Value for Params is accepted on input; AS_GetRecords_convierte_Params shows
            // it comes back as "".
            object propietario = null, parametros = DBNull.Value, datos;
            int registros;
            string error;
            // Each lambda makes one call that is expected to reconnect, and captures datos, error
            // and registros from this method.
            Func<KNmCppen, object>[] llamadas =
            {
                c => { c.EjecutarSQL(new object[] { "select * from empleados" }, out datos, out error); return datos; },
                c => c.AS_GetRecords("empleados", -1, out registros, 0, "", ref parametros, ref propietario),
                c => c.AS_ApplyUpdates("empleados", new object[] { new object[] { 30, "Reconectado", 1 } }, 0, out registros, ref propietario),
                c => c.AS_DataRequest("empleados", new object[] { 1 }),
                c => c.AS_GetProviderNames(),
                c => c.AS_GetParams("empleados", ref propietario),
                c => c.AS_RowRequest("empleados", 1, 0, ref propietario),
            };
            using (KNmCppen cliente = Servidor.Conectado())
            {
                foreach (Func<KNmCppen, object> llamada in llamadas)
                {
                    // Restarting before every call means each one finds its session closed, so a
                    // non-null result shows the call reconnected, logged in again and got an
                    // answer. AS_ApplyUpdates counts as non-null because on success it returns
                    // DBNull.Value.
                    Servidor.Reiniciar();
                    Assert.NotNull(llamada(cliente));
                }
            }
        }

        [Fact]
        public void Escritura_con_tiempo_agotado_no_se_repite()
        {
            object propietario = null, datos;
            int errores;
            string error;
            Action<KNmCppen, string>[] escrituras =
            {
                (c, programa) => c.EjecutarSQL(new object[] { "insert into salidas (usuario, programa) values ('admin', @1)", programa }, out datos, out error),
                (c, programa) => c.AS_ApplyUpdates("salidas", new object[] { new object[] { "admin", programa, "" } }, 0, out errores, ref propietario),
            };
            // Second session whose long query keeps the server busy while the client's write
            // waits.
            using (KNmCppen otro = Servidor.Conectado())
            {
                for (int i = 0; i < escrituras.Length; i++)
                {
                    // A distinct program code per write lets the later select count only the row
                    // that this write inserted.
                    string programa = "TIEMPO" + i;
                    using (KNmCppen cliente = Servidor.Conectado())
                    {
                        // La escritura espera a la consulta larga de otra sesión más que el tiempo del cliente
                        ((IContextChannel)typeof(KNmCppen).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente)).OperationTimeout = TimeSpan.FromSeconds(0.5);
                        // A recursive count to ten million holds the server's static lock in
                        // Ejecutar, so the write on the other session cannot run until it ends.
                        Thread larga = new Thread(() => otro.Generic(new object[] { "with recursive c(x) as (select 1 union all select x + 1 from c where x < 10000000) select count(*) from c" }, out datos));
                        larga.Start();
                        // The pause lets the long query take the lock before the write starts, so
                        // the write outlasts its 0.5 second timeout.
                        Thread.Sleep(300);
                        // A write that times out surfaces the inactivity message instead of being
                        // resent.
                        Assert.Contains(Inactividad, Assert.Throws<COMException>(() => escrituras[i](cliente, programa)).Message);
                        // Waits for the long query to release the lock before the next call.
                        larga.Join();
                        // La llamada siguiente reconecta y recibe su propia respuesta
                        Assert.Equal(0, cliente.EjecutarSQL(new object[] { "select programa from salidas where programa = @1", programa }, out datos, out error));
                        // Exactly one row shows the timed-out insert ran once on the server, after
                        // the lock was freed, and was not sent a second time.
                        Assert.Single((object[])datos);
                    }
                }
            }
        }

        [Fact]
        public void Login_repetido_rechazado()
        {
            using (KNmCppen cliente = Servidor.Conectado("consulta", "consulta123"))
            {
                object datos;
                string error;
                // The password change goes through the user's own session, so the client still
                // holds the old credentials.
                cliente.EjecutarSQL(new object[] { "update usuarios set clave = 'cambiada' where usuario = 'consulta'" }, out datos, out error);
                Servidor.Reiniciar();
                // After the restart the reconnect repeats the login with those credentials, and
                // ProgramLogin's rejection text becomes the exception message.
                COMException ex = Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "select 1" }, out datos, out error));
                Assert.Equal("Usuario o clave incorrectos", ex.Message);
            }
        }

        [Fact]
        public void Sin_reintento_tras_reiniciar()
        {
            object propietario = null, parametros = new object[0], datos;
            Action<KNmCppen>[] llamadas =
            {
                c => c.Generic(new object[] { "select 1" }, out datos),
                c => c.BuscarFechaServidor(),
                c => c.ActualizarSalidas("NMRNOMIN"),
                c => c.BuscarPathProgramaArreglo(new object[] { "NMRNOMIN" }, "", "", "", out datos),
                c => c.GenerarRMT(new object[] { "SR", "Sin reintento" }),
                c => c.AsignaEmpresa(new object[] { "01" }),
            };
            // Each call gets a fresh client, so every call starts from a live session that the
            // restart then closes.
            foreach (Action<KNmCppen> llamada in llamadas)
            {
                using (KNmCppen cliente = Servidor.Conectado())
                {
                    Servidor.Reiniciar();
                    Assert.Contains(Inactividad, Assert.Throws<COMException>(() => llamada(cliente)).Message);
                }
            }
            using (KNmCppen cliente = Servidor.Conectado())
            {
                Servidor.Reiniciar();
                // AS_Execute fails with a different message, the same text CanalSesion in
                // ServiceWrapper gives when the server has closed the session.
                COMException ex = Assert.Throws<COMException>(() => cliente.AS_Execute("", "select 1", ref parametros, ref propietario));
                Assert.Equal("El servidor de aplicaciones cerró la sesión", ex.Message);
            }
        }

        [Fact]
        public void ProgramLogin_sin_servidor_devuelve_0()
        {
            using (KNmCppen cliente = Servidor.Conectado())
            {
                // Detener aborts the host without reopening it, so the login has no server to
                // reach.
                Servidor.Detener();
                try
                {
                    object datos;
                    string error;
                    // Even without a server, ProgramLogin returns 0, sets datos to the integer 0
                    // and fills error.
                    Assert.Equal(0, cliente.ProgramLogin(new object[] { "admin", "admin123" }, out datos, out error));
                    Assert.Equal(0, datos);
                    Assert.NotEmpty(error);
                }
                finally { Servidor.Reiniciar(); }
            }
        }

        [Fact]
        public void AS_GetRecords_convierte_Params()
        {
            using (KNmCppen cliente = Servidor.Conectado())
            {
                int registros;
                object propietario = null, parametros = DBNull.Value;
                cliente.AS_GetRecords("", -1, out registros, 0, "select 1", ref parametros, ref propietario);
                // A DBNull Params comes back through the ref argument as an empty string.
                Assert.Equal("", parametros);
                // A single scalar is sent as the only parameter @1; with codigo 2 the query
                // returns Luis Gómez.
                parametros = 2;
                object filas = cliente.AS_GetRecords("", -1, out registros, 0, "select nombre from empleados where codigo = @1", ref parametros, ref propietario);
                Assert.Equal(new object[] { "Luis Gómez" }, ((object[])filas)[0]);
            }
        }

        [Fact]
        public void DBNull_se_envia_como_cadena_vacia()
        {
            using (KNmCppen cliente = Servidor.Conectado())
            {
                object datos;
                // A DBNull request runs as an empty statement: the server returns 0 and no rows
                // for it. In AS_DataRequest no key matches, so no rows come back either.
                Assert.Equal(0, cliente.Generic(DBNull.Value, out datos));
                Assert.Empty((object[])datos);
                Assert.Empty((object[])cliente.AS_DataRequest("empleados", DBNull.Value));
            }
        }

        [Fact]
        public void Sin_arreglo_es_InvalidCastException()
        {
            object datos;
            string error;
            Action<KNmCppen>[] llamadas =
            {
                c => c.EjecutarSQL("select 1", out datos, out error),
                c => c.GenerarRMT("01"),
                c => c.AsignaEmpresa("01"),
                c => c.BuscarPathProgramaArreglo("NMRNOMIN", "", "", "", out datos),
            };
            using (KNmCppen cliente = Servidor.Conectado())
            {
                foreach (Action<KNmCppen> llamada in llamadas)
                    Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => llamada(cliente)).Message);
            }
        }

        [Fact]
        public void Falla_del_servidor_con_su_mensaje()
        {
            using (KNmCppen cliente = Servidor.Conectado())
            {
                object propietario = null, parametros = new object[0];
                int registros;
                // The misspelled statement makes SQLite fail; the server wraps its message in a
                // FaultException, and that text reaches the caller unchanged.
                Assert.StartsWith("SQLite error", Assert.Throws<COMException>(() => cliente.AS_Execute("", "selec 1", ref parametros, ref propietario)).Message);
                // With CommandText empty, the provider name is checked against the tables, so an
                // unknown name gives the Tabla fault.
                COMException ex = Assert.Throws<COMException>(() => cliente.AS_GetRecords("nada", -1, out registros, 0, "", ref parametros, ref propietario));
                Assert.Equal("Proveedor desconocido: nada", ex.Message);
            }
        }

        [Fact]
        public void AS_ApplyUpdates_devuelve_la_fila_fallida()
        {
            using (KNmCppen cliente = Servidor.Conectado())
            {
                int errores;
                object propietario = null;
                // Codigo 1 already exists, so the insert breaks a uniqueness constraint. A
                // MaxErrors of -1 never ends the loop early, and the failed row's message is
                // returned instead of DBNull.Value.
                object mensajes = cliente.AS_ApplyUpdates("empleados", new object[] { new object[] { 1, "Repetido", 1 } }, -1, out errores, ref propietario);
                Assert.Equal(1, errores);
                Assert.Contains("UNIQUE constraint failed", (string)Assert.Single((object[])mensajes));
            }
        }

        [Fact]
        public void Dispose_sin_canal_o_con_canal_fallido()
        {
            // Disposing a client that never connected must not throw.
            new KNmCppen().Dispose();
            KNmCppen cliente = Servidor.Conectado();
            Servidor.Detener();
            try
            {
                Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
                // Disposing after a call has failed against a stopped host must not throw either.
                cliente.Dispose();
            }
            finally { Servidor.Reiniciar(); }
        }
    }
}
