using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AppServer;
using KNmCppenBD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmCppenBD.Tests
{
    /// <summary>
    /// El servidor de aplicaciones de reemplazo, abierto en este proceso en un puerto libre
    /// </summary>
    internal static class Servidor
    {
        public static readonly string Direccion = "localhost:" + PuertoLibre();
        private static ServiceHost host = ServidorAplicaciones.Abrir(Direccion, "KNmCppenWCF");

        private static int PuertoLibre()
        {
            TcpListener oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return puerto;
        }

        /// <summary>
        /// Un KNmCppen conectado con Set_Appserver y con la sesión iniciada con ProgramLogin
        /// </summary>
        public static KNmCppen Conectado(string usuario = "admin", string clave = "admin123")
        {
            KNmCppen cliente = new KNmCppen();
            cliente.Set_Appserver(Direccion, "KNmCppenWCF");
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { usuario, clave }, out datos, out error));
            return cliente;
        }

        public static void Detener()
        {
            host.Abort();
        }

        public static void Reiniciar()
        {
            host.Abort();
            host = ServidorAplicaciones.Abrir(Direccion, "KNmCppenWCF");
        }
    }
}
