// Stand-in for the application server behind IKEdOmetaWCF, which can't be had here: it hosts
// the contract on net.tcp, keeps the login, company and exits in the session, and runs the SQL
// and the AS_* providers on one in-memory SQLite database of the process (its tables are the
// providers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KactusDiscovery;
using KEdOmetaBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KEdOmetaWCF : IKEdOmetaWCF
    {
        static string Usuario;
        static string Clave;
        static int sesiones;
        static SqliteConnection bd;
        static readonly object bloqueo = new object();

        string usuario;
        object empresa;
        List<string> salidas = new List<string>();

        /// <summary>
        /// Opens a host of the service at net.tcp://127.0.0.1:puerto/KEdOmetaWCF, the address
        /// ServiceWrapper builds, accepting only the given user and password; servicio, when given,
        /// is a subclass of this one to host instead.
        /// </summary>
        public static ServiceHost Abrir(int puerto, string usuario, string clave, Type servicio = null)
        {
            Usuario = usuario;
            Clave = clave;
            var host = new ServiceHost(servicio ?? typeof(KEdOmetaWCF));
            TiposConocidos.Aplicar(host.AddServiceEndpoint(typeof(IKEdOmetaWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://127.0.0.1:" + puerto + "/KEdOmetaWCF"));
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            var host = Abrir(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Escuchando en " + host.Description.Endpoints[0].Address + " (Enter termina)");
            // Without a console (input at its end) it runs until its process is ended.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            host.Close();
        }

        /// <summary>Prints the call and refuses it until the session has logged in.</summary>
        void Entrar(string llamada)
        {
            Console.WriteLine(llamada);
            if (usuario == null)
                throw new FaultException("Sesion sin ingreso: llame primero a ProgramLogin (" + llamada + ")");
        }

        static List<object[]> Leer(string sql, object[] valores, int maximo)
        {
            lock (bloqueo)
            {
                using (var lector = Comando(sql, valores).ExecuteReader())
                    return Filas(lector, maximo);
            }
        }

        static List<object[]> Filas(SqliteDataReader lector, int maximo)
        {
            var filas = new List<object[]>();
            while ((maximo < 0 || filas.Count < maximo) && lector.Read())
            {
                var fila = new object[lector.FieldCount];
                for (int i = 0; i < fila.Length; i++)
                    fila[i] = lector.IsDBNull(i) ? null : lector.GetValue(i);
                filas.Add(fila);
            }
            return filas;
        }

        static int Ejecutar(string sql, object[] valores)
        {
            lock (bloqueo)
                return Comando(sql, valores).ExecuteNonQuery();
        }

        /// <summary>The values bind in order to the ? marks.</summary>
        static SqliteCommand Comando(string sql, object[] valores)
        {
            if (bd == null)
            {
                bd = new SqliteConnection("Data Source=:memory:");
                bd.Open();
            }
            var cmd = new SqliteCommand(sql, bd);
            if (valores != null)
                foreach (var valor in valores)
                    cmd.Parameters.Add(new SqliteParameter { Value = valor });
            return cmd;
        }

        static string[] Tablas()
        {
            return Leer("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null, -1).Select(f => (string)f[0]).ToArray();
        }

        /// <summary>The provider's table, quoted; an unknown provider is a fault.</summary>
        string Tabla(string llamada, string ProviderName)
        {
            Entrar(llamada + " " + ProviderName);
            if (!Tablas().Contains(ProviderName))
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            return "\"" + ProviderName + "\"";
        }

        static object[] Columnas(string tabla)
        {
            lock (bloqueo)
            {
                using (var lector = Comando("SELECT * FROM " + tabla + " LIMIT 0", null).ExecuteReader())
                    return Enumerable.Range(0, lector.FieldCount).Select(i => (object)lector.GetName(i)).ToArray();
            }
        }

        static string Marcas(int n)
        {
            return string.Join(", ", Enumerable.Repeat("?", n));
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            string tabla = Tabla("AS_ApplyUpdates", ProviderName);
            var errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Ejecutar("INSERT INTO " + tabla + " VALUES (" + Marcas(fila.Length) + ")", fila);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string tabla = Tabla("AS_GetRecords", ProviderName);
            // A lone "" is no parameter.
            var filas = Leer(CommandText != "" ? CommandText : "SELECT * FROM " + tabla, Params.Length == 1 && "".Equals(Params[0]) ? null : Params, Count);
            RecsOut = filas.Count;
            return filas.ToArray<object>();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            string tabla = Tabla("AS_DataRequest", ProviderName);
            return Leer("SELECT * FROM " + tabla + " WHERE \"" + Columnas(tabla)[0] + "\" IN (" + Marcas(Data.Length) + ")", Data, -1).ToArray<object>();
        }

        public object AS_GetProviderNames()
        {
            Entrar("AS_GetProviderNames");
            return string.Join(",", Tablas());
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columnas(Tabla("AS_GetParams", ProviderName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string tabla = Tabla("AS_RowRequest", ProviderName);
            return Leer("SELECT * FROM " + tabla + " WHERE \"" + Columnas(tabla)[0] + "\" = ?", new[] { Row }, 1).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Tabla("AS_Execute", ProviderName);
            Ejecutar(CommandText, Params as object[]);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Console.WriteLine("ProgramLogin " + pDataIN[0]);
            if (!Usuario.Equals(pDataIN[0]) || !Clave.Equals(pDataIN[1]))
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no validos";
                return 1;
            }
            usuario = Usuario;
            pDataOUT = new object[] { usuario, Interlocked.Increment(ref sesiones) };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Entrar("Generic");
            pDataOUT = new[] { empresa }.Concat(pDataIN).ToArray();
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Entrar("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Entrar("ActualizarSalidas " + pStCodProg);
            salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Entrar("BuscarPathProgramaArreglo");
            pDataOUT = pArrPrograma.Select(p => (object)(Path.Combine(Environment.CurrentDirectory, p + ".exe") + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Entrar("GenerarRMT");
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Entrar("AsignaEmpresa " + pDataIN[0]);
            empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Entrar("EjecutarSQL " + pDataIN[0]);
            pStError = "";
            try
            {
                lock (bloqueo)
                {
                    using (var lector = Comando((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ExecuteReader())
                        pDataOUT = lector.FieldCount == 0 ? new object[] { lector.RecordsAffected } : Filas(lector, -1).ToArray<object>();
                }
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
