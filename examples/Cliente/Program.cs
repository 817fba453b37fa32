using System;
using System.Linq;
using KNmCppenBD;

namespace Cliente
{
    /// <summary>
    /// Hace la parte del cliente de escritorio: conecta KNmCppen al servidor de aplicaciones,
    /// inicia la sesión y ejecuta una consulta.
    /// Cliente.exe host:puerto servicio usuario clave "sql" [valores…]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (KNmCppen cliente = new KNmCppen())
            {
                cliente.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                if (cliente.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) != 0)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                Console.WriteLine(cliente.BuscarFechaServidor());
                if (cliente.EjecutarSQL(args.Skip(4).ToArray<object>(), out datos, out error) == 1)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                foreach (object[] fila in (object[])datos)
                    Console.WriteLine(string.Join("\t", fila));
            }
            return 0;
        }
    }
}
