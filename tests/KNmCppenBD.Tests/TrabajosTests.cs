/*
 * Calls each public member of KNmCppen once against the in-process server, through a client that
 * is connected and logged in for each test. xUnit creates a new instance per test, so the field
 * initializer connects before every test and Dispose closes that client afterwards. All tests
 * share the server's SQLite data for the whole run, so writes use keys of their own, and
 * AsignaEmpresa restores the user's company afterwards.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmCppenBD.Tests
{
    /// <summary>
    /// Una prueba por cada llamada pública de KNmCppen, contra el servidor de reemplazo
    /// </summary>
    public class TrabajosTests : IDisposable
    {
        /// <summary>
        /// Servidor.Conectado already asserts that the login succeeded, so tests start with an open
        /// session.
        /// </summary>
        private readonly KNmCppen cliente = Servidor.Conectado();

        public void Dispose()
        {
            cliente.Dispose();
        }

        [Fact]
        public void ProgramLogin_acepta_y_rechaza()
        {
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "admin", "admin123" }, out datos, out error));
            // The row is usuario, nombre and empresa from usuarios for the logged-in user.
            Assert.Equal(new object[] { "admin", "Administrador", "01" }, (object[])datos);
            // A wrong password returns 1 and the server's message in error.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "admin", "otra" }, out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
        }

        [Fact]
        public void Generic_devuelve_filas()
        {
            object datos;
            // Generic returns the row count, 1 here, and datos is an array of rows, each an
            // object[].
            Assert.Equal(1, cliente.Generic(new object[] { "select nombre from empleados where codigo = @1", 2 }, out datos));
            Assert.Equal("Luis Gómez", ((object[])((object[])datos)[0])[0]);
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_la_fecha()
        {
            // Only the date part is compared, since the server's clock is read at a different
            // moment than the test's.
            Assert.Equal(DateTime.Now.Date, cliente.BuscarFechaServidor().Date);
        }

        [Fact]
        public void ActualizarSalidas_registra_la_salida()
        {
            cliente.ActualizarSalidas("NMRSALID");
            object datos;
            // The salida row carries the session's user, so the count of 1 and the user admin both
            // come from this one insert.
            Assert.Equal(1, cliente.Generic(new object[] { "select usuario from salidas where programa = 'NMRSALID'" }, out datos));
            Assert.Equal("admin", ((object[])((object[])datos)[0])[0]);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_devuelve_las_rutas()
        {
            object datos;
            cliente.BuscarPathProgramaArreglo(new object[] { "NMREMPLE", "NMRNOMIN" }, "", "A", "admin", out datos);
            // Each path is ruta joined to nombre from smrecursos, in the order the codes were
            // given.
            Assert.Equal(new object[] { "reportes/empleados/empleados.rpt", "reportes/nomina/nomina.rpt" }, (object[])datos);
        }

        [Fact]
        public void GenerarRMT_crea_la_empresa_una_vez()
        {
            Assert.Equal(1, cliente.GenerarRMT(new object[] { "RM", "Generada" }));
            // The insert uses or ignore, so a repeated code changes no row and the count is 0.
            Assert.Equal(0, cliente.GenerarRMT(new object[] { "RM", "Generada" }));
        }

        [Fact]
        public void AsignaEmpresa_cambia_la_empresa_del_usuario()
        {
            cliente.GenerarRMT(new object[] { "AE", "Asignada" });
            cliente.AsignaEmpresa(new object[] { "AE" });
            object datos;
            string error;
            // Logging in again rereads the user's row, so datos[2] holds the company just
            // assigned.
            cliente.ProgramLogin(new object[] { "admin", "admin123" }, out datos, out error);
            // Restores company 01 after datos is captured, so tests that expect the seeded company
            // still find it.
            cliente.AsignaEmpresa(new object[] { "01" });
            Assert.Equal("AE", ((object[])datos)[2]);
        }

        [Fact]
        public void EjecutarSQL_devuelve_filas()
        {
            object datos;
            string error;
            // EjecutarSQL returns 0 on success, not a row count. Luis Gómez (codigo 2) is left out
            // by the salary filter.
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "select nombre from empleados where salario > @1 and codigo <= 3 order by codigo", 1000 }, out datos, out error));
            Assert.Equal("", error);
            Assert.Equal(new object[] { new object[] { "Ana Torres" }, new object[] { "Marta Ruiz" } }, (object[])datos);
        }

        [Fact]
        public void AS_GetProviderNames_devuelve_las_tablas()
        {
            // Names come from sqlite_master ordered by name.
            Assert.Equal(new object[] { "empleados", "empresas", "salidas", "smrecursos", "usuarios" }, (object[])cliente.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetRecords_devuelve_la_tabla()
        {
            int registros;
            object parametros = DBNull.Value, propietario = null;
            // Count -1 removes the limit, and the empty CommandText reads the whole table.
            object filas = cliente.AS_GetRecords("smrecursos", -1, out registros, 0, "", ref parametros, ref propietario);
            Assert.Equal(2, registros);
            Assert.Equal(new object[] { "NMRNOMIN", "reportes/nomina/", "nomina.rpt" }, ((object[])filas)[0]);
        }

        [Fact]
        public void AS_ApplyUpdates_inserta_las_filas()
        {
            int errores;
            object propietario = null;
            object delta = new object[] { new object[] { 20, "Nuevo Uno", 100 }, new object[] { 21, "Nuevo Dos", 200 } };
            // The server returns null when there are no errors, and the client hands it back as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("empleados", delta, 0, out errores, ref propietario));
            Assert.Equal(0, errores);
            object datos;
            Assert.Equal(2, cliente.Generic(new object[] { "select * from empleados where codigo in (20, 21)" }, out datos));
        }

        [Fact]
        public void AS_Execute_ejecuta_la_sentencia()
        {
            object parametros = new object[] { "EX", "Ejecutada" }, propietario = null;
            cliente.AS_Execute("empresas", "insert into empresas (codigo, nombre) values (@1, @2)", ref parametros, ref propietario);
            // AS_RowRequest matches the key against the table's first column, codigo, and returns
            // the first matching row.
            Assert.Equal(new object[] { "EX", "Ejecutada" }, (object[])cliente.AS_RowRequest("empresas", "EX", 0, ref propietario));
        }

        [Fact]
        public void AS_GetParams_devuelve_las_columnas()
        {
            object propietario = null;
            // Columns come back in table order.
            Assert.Equal(new object[] { "codigo", "nombre", "salario" }, (object[])cliente.AS_GetParams("empleados", ref propietario));
        }

        [Fact]
        public void AS_RowRequest_devuelve_la_fila()
        {
            object propietario = null;
            object fila = cliente.AS_RowRequest("empleados", 2, 0, ref propietario);
            Assert.Equal("Luis Gómez", ((object[])fila)[1]);
        }

        [Fact]
        public void AS_DataRequest_devuelve_las_filas_pedidas()
        {
            // Two keys become an in list of two parameters, and each key matches one row.
            object filas = cliente.AS_DataRequest("empleados", new object[] { 1, 3 });
            Assert.Equal(2, ((object[])filas).Length);
        }

        [Fact]
        public void Dispose_cierra_la_sesion()
        {
            // The class Dispose runs again after this test, so a second Dispose must be harmless.
            cliente.Dispose();
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }
    }
}
