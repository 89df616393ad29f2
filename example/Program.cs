// Does the COM client's part against an app server: Example.exe HOST PORT USER PASSWORD
using System;
using System.Linq;
using KEdOmetaBD;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Turns a result into one line: an object[] becomes its items in braces, recursing into
        /// nested arrays, so {1, {"Ana"}} prints as {1, {Ana}}; anything else goes through
        /// Convert.ToString, which gives an empty string for null.
        /// </summary>
        static string Texto(object valor)
        {
            var arr = valor as object[];
            return arr == null ? Convert.ToString(valor) : "{" + string.Join(", ", arr.Select(Texto)) + "}";
        }

        static void Main(string[] args)
        {
            var k = new KEdOmeta();
            // Host and port come from the first two arguments, and every later call goes to that
            // server.
            k.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            Console.WriteLine("ProgramLogin: " + k.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) + " " + Texto(datos) + " " + error);
            Console.WriteLine("BuscarFechaServidor: " + k.BuscarFechaServidor());
            // Each array is the SQL text followed by the values for its ? marks; IF NOT EXISTS
            // lets a rerun pass the CREATE, though the inserts then add their rows again.
            foreach (var sql in new[]
            {
                new object[] { "CREATE TABLE IF NOT EXISTS clientes (codigo INTEGER, nombre TEXT)" },
                new object[] { "INSERT INTO clientes VALUES (?, ?)", 1, "Ana" },
                new object[] { "INSERT INTO clientes VALUES (?, ?)", 2, "Luis" },
                new object[] { "SELECT codigo, nombre FROM clientes" }
            })
                Console.WriteLine("EjecutarSQL " + sql[0] + ": " + k.EjecutarSQL(sql, out datos, out error) + " " + Texto(datos) + " " + error);
            Console.WriteLine("AS_GetProviderNames: " + k.AS_GetProviderNames());
            int recs;
            // parametros goes by ref as DBNull.Value, with Count -1 and an empty command, the way
            // the tests read a whole provider.
            object parametros = DBNull.Value, owner = null;
            var filas = k.AS_GetRecords("clientes", -1, out recs, 0, "", ref parametros, ref owner);
            Console.WriteLine("AS_GetRecords clientes: " + recs + " " + Texto(filas));
            k.Dispose();
            Console.WriteLine("Dispose: hecho");
        }
    }
}
