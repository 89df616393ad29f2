/*
 * Checks through xUnit what KEdOmeta hands a COM caller for each call: return codes, out and ref
 * values in COM shape (DBNull, empty strings, nested object arrays), and failures surfacing as
 * COMException. xUnit builds a new class instance per test, so the constructor and Dispose give
 * every test a host of its own. Conectar and ConTabla yield a logged-in client. ReiniciarServidor
 * swaps the host under a live client, so a test can see what happens once its session is gone;
 * CorteTrasAplicar is hosted that way.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Xunit;

namespace KEdOmetaBD.Tests
{
    /// <summary>
    /// Each test hosts the stand-in app server on a free loopback port and joins it as a COM
    /// client does: new KEdOmeta, Set_Appserver, ProgramLogin. The stand-in's SQLite database is
    /// shared by the process, so each test uses tables of its own.
    /// </summary>
    public class KEdOmetaTests : IDisposable
    {
        ServiceHost host;
        string puerto;

        public KEdOmetaTests()
        {
            // Port 0 lets the system choose a free loopback port; the listener stops at once so
            // that Abrir can bind the port.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            host = AppServer.KEdOmetaWCF.Abrir(int.Parse(puerto), "admin", "clave");
        }

        public void Dispose()
        {
            // Abort drops the host and its open sessions without waiting for a graceful close.
            host.Abort();
        }

        KEdOmeta Conectar()
        {
            var k = new KEdOmeta();
            k.Set_Appserver("127.0.0.1", puerto);
            object datos;
            string error;
            // A failed login fails the test here, so callers only go on with a logged-in session.
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            return k;
        }

        /// <summary>Creates the table through EjecutarSQL with rows (id, nombre).</summary>
        KEdOmeta ConTabla(string tabla, params object[][] filas)
        {
            var k = Conectar();
            object datos;
            string error;
            // Return codes are not checked, so a failing CREATE or INSERT only shows in the
            // calling test's later asserts.
            k.EjecutarSQL(new object[] { "CREATE TABLE " + tabla + " (id INTEGER PRIMARY KEY, nombre TEXT)" }, out datos, out error);
            foreach (var fila in filas)
                k.EjecutarSQL(new object[] { "INSERT INTO " + tabla + " VALUES (?, ?)", fila[0], fila[1] }, out datos, out error);
            return k;
        }

        /// <summary>Closes the stand-in's host and opens another on the same port, of servicio when given.</summary>
        void ReiniciarServidor(Type servicio = null)
        {
            // Existing clients keep their channel to the closed host, so their next call meets a
            // lost session; tables made before the restart remain, since the database is shared by
            // the process.
            host.Close();
            host = AppServer.KEdOmetaWCF.Abrir(int.Parse(puerto), "admin", "clave", servicio);
        }

        /// <summary>The stand-in, but the connection drops once AS_ApplyUpdates has applied the delta.</summary>
        public class CorteTrasAplicar : AppServer.KEdOmetaWCF, ServiceReference.IKEdOmetaWCF
        {
            /// <summary>
            /// new hides the base method, and naming IKEdOmetaWCF again re-implements the
            /// interface, so the service dispatches this call here rather than to the base.
            /// </summary>
            public new object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
            {
                var r = base.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // The abort comes after the insert, so the client sees a failure although the row
                // was stored, which the AS_ApplyUpdates test checks.
                OperationContext.Current.Channel.Abort();
                return r;
            }
        }

        [Fact]
        public void ProgramLogin_AceptaLaClaveYRechazaOtra()
        {
            var k = new KEdOmeta();
            k.Set_Appserver("127.0.0.1", puerto);
            object datos;
            string error;
            // A wrong password comes back as code 1 with the error text, not as an exception, and
            // the same instance can then log in.
            Assert.Equal(1, k.ProgramLogin(new object[] { "admin", "otra" }, out datos, out error));
            Assert.Equal("Usuario o clave no validos", error);
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            Assert.Equal("admin", ((object[])datos)[0]);
        }

        [Fact]
        public void LlamadaSinIngreso_LlegaComoCOMExceptionConElTextoDelServidor()
        {
            var k = new KEdOmeta();
            k.Set_Appserver("127.0.0.1", puerto);
            // Without ProgramLogin the server's fault reaches the caller as a COMException
            // carrying the fault's text.
            var ex = Assert.Throws<COMException>(() => k.BuscarFechaServidor());
            Assert.StartsWith("Sesion sin ingreso", ex.Message);
        }

        [Fact]
        public void AsignaEmpresa_yGenericLaDevuelveConLosDatos_DBNullVaComoVacio()
        {
            var k = Conectar();
            k.AsignaEmpresa(new object[] { "EMP1" });
            object datos;
            // DBNull as input reaches the server as one empty string, so the reply is the company
            // set just before, followed by "".
            Assert.Equal(0, k.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "EMP1", "" }, (object[])datos);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveElRelojDelServidor()
        {
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_LlegaAlServidor()
        {
            var k = Conectar();
            // The server prints each call to this process's console, so capturing Console.Out
            // shows the call arrived; finally restores the writer even if the call throws.
            var salida = Console.Out;
            var texto = new StringWriter();
            Console.SetOut(texto);
            try
            {
                k.ActualizarSalidas("PROG7");
            }
            finally
            {
                Console.SetOut(salida);
            }
            Assert.Contains("ActualizarSalidas PROG7", texto.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveUnaRutaPorPrograma()
        {
            object datos;
            Conectar().BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "-x", "A", "admin", out datos);
            Assert.Equal(new object[] { Path.Combine(Environment.CurrentDirectory, "P1.exe") + " -x", Path.Combine(Environment.CurrentDirectory, "P2.exe") + " -x" }, (object[])datos);
        }

        [Fact]
        public void GenerarRMT_yUnaEntradaQueNoEsArregloEsCOMException()
        {
            var k = Conectar();
            // The reply is the number of elements sent, here 3; a string where an array is
            // expected fails with the exception type's name and two spaces leading the message.
            Assert.Equal(3, k.GenerarRMT(new object[] { 1, 2, 3 }));
            var ex = Assert.Throws<COMException>(() => k.GenerarRMT("x"));
            Assert.StartsWith("System.InvalidCastException  ", ex.Message);
        }

        [Fact]
        public void EjecutarSQL_EscribeLeeYDevuelveElError()
        {
            var k = ConTabla("sql1");
            object datos;
            string error;
            Assert.Equal(0, k.EjecutarSQL(new object[] { "INSERT INTO sql1 VALUES (?, ?)", 1, "uno" }, out datos, out error));
            // A statement without result columns gives the affected row count in a one-element
            // array.
            Assert.Equal(new object[] { 1 }, (object[])datos);
            Assert.Equal(0, k.EjecutarSQL(new object[] { "SELECT nombre FROM sql1 WHERE id = ?", 1 }, out datos, out error));
            // A query gives one object[] per row, so [0][0] is the first column of the first row.
            Assert.Equal("uno", ((object[])((object[])datos)[0])[0]);
            // An SQL error gives code 1 and the database's message, which names the missing table.
            Assert.Equal(1, k.EjecutarSQL(new object[] { "SELECT * FROM noexiste" }, out datos, out error));
            Assert.Contains("noexiste", error);
        }

        [Fact]
        public void AS_GetProviderNames_yAS_GetParams()
        {
            var k = ConTabla("prov1");
            // Names of every table in the shared database come comma-joined, so only this test's
            // own is looked for.
            Assert.Contains("prov1", ((string)k.AS_GetProviderNames()).Split(','));
            object owner = null;
            // The parameters are the table's column names in order; an unknown provider comes back
            // as a COMException naming it.
            Assert.Equal(new object[] { "id", "nombre" }, (object[])k.AS_GetParams("prov1", ref owner));
            var ex = Assert.Throws<COMException>(() => k.AS_GetParams("noexiste", ref owner));
            Assert.Contains("noexiste", ex.Message);
        }

        [Fact]
        public void AS_GetRecords_ConvierteParamsYLoDejaVacio()
        {
            var k = ConTabla("rec1", new object[] { 1, "uno" }, new object[] { 2, "dos" }, new object[] { 3, "tres" });
            int recs;
            object owner = null;
            object parametros = DBNull.Value;
            // Count 2 stops at two of the three rows and a null command reads the whole table; the
            // DBNull sent as parameters comes back by ref as "".
            var filas = (object[])k.AS_GetRecords("rec1", 2, out recs, 0, null, ref parametros, ref owner);
            Assert.Equal(2, recs);
            Assert.Equal("dos", ((object[])filas[1])[1]);
            Assert.Equal("", parametros);
            // A single value that is not an array binds to the one ? mark, and parametros is again
            // emptied to "".
            parametros = 3;
            filas = (object[])k.AS_GetRecords("rec1", -1, out recs, 0, "SELECT nombre FROM rec1 WHERE id = ?", ref parametros, ref owner);
            Assert.Equal("tres", ((object[])filas[0])[0]);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void AS_ApplyUpdates_DevuelveDBNullOLosErrores()
        {
            var k = ConTabla("upd1");
            int errores;
            object owner = null;
            // With no failed row the result is DBNull.Value and the error count is 0.
            Assert.Equal(DBNull.Value, k.AS_ApplyUpdates("upd1", new object[] { new object[] { 1, "uno" } }, -1, out errores, ref owner));
            Assert.Equal(0, errores);
            // Id 1 exists already, so that row fails on the primary key while id 2 is stored; the
            // result holds one message per failed row.
            var r = (object[])k.AS_ApplyUpdates("upd1", new object[] { new object[] { 1, "otra vez" }, new object[] { 2, "dos" } }, -1, out errores, ref owner);
            Assert.Equal(1, errores);
            Assert.Contains("UNIQUE", (string)r[0]);
            // The old session is gone after the restart, so a new client logs in.
            ReiniciarServidor(typeof(CorteTrasAplicar));
            k = Conectar();
            // A null id lets SQLite pick the key; the call throws because the channel is aborted,
            // yet the row is stored, and COUNT comes back as a long, hence 1L.
            Assert.Throws<COMException>(() => k.AS_ApplyUpdates("upd1", new object[] { new object[] { null, "nueva" } }, -1, out errores, ref owner));
            object datos;
            string error;
            k.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM upd1 WHERE nombre = 'nueva'" }, out datos, out error);
            Assert.Equal(1L, ((object[])((object[])datos)[0])[0]);
        }

        [Fact]
        public void AS_DataRequest_ConDatosYConDBNull()
        {
            var k = ConTabla("dat1", new object[] { 1, "uno" }, new object[] { 2, "dos" }, new object[] { 3, "tres" });
            // Values match the first column, id, so 1 and 3 select two rows; DBNull selects none.
            Assert.Equal(2, ((object[])k.AS_DataRequest("dat1", new object[] { 1, 3 })).Length);
            Assert.Empty((object[])k.AS_DataRequest("dat1", DBNull.Value));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFila()
        {
            object owner = null;
            // The value 2 is looked up in the first column and the whole row comes back.
            var fila = (object[])ConTabla("row1", new object[] { 1, "uno" }, new object[] { 2, "dos" }).AS_RowRequest("row1", 2, 0, ref owner);
            Assert.Equal("dos", fila[1]);
        }

        [Fact]
        public void AS_Execute_EjecutaConParametros()
        {
            var k = ConTabla("exe1", new object[] { 1, "uno" });
            object owner = null;
            // Values bind in order: the new name, then the id.
            object parametros = new object[] { "cambiado", 1 };
            k.AS_Execute("exe1", "UPDATE exe1 SET nombre = ? WHERE id = ?", ref parametros, ref owner);
            Assert.Equal("cambiado", ((object[])k.AS_RowRequest("exe1", 1, 0, ref owner))[1]);
        }

        [Fact]
        public void SesionPerdida_ReintentanAS_GetRecordsYEjecutarSQL()
        {
            var k = ConTabla("per1", new object[] { 1, "uno" });
            ReiniciarServidor();
            int recs;
            object owner = null;
            object parametros = DBNull.Value;
            // Neither this call nor EjecutarSQL below fails after a restart under the client, and
            // both still return the rows made before it.
            var filas = (object[])k.AS_GetRecords("per1", -1, out recs, 0, "", ref parametros, ref owner);
            Assert.Equal("uno", ((object[])filas[0])[1]);
            ReiniciarServidor();
            object datos;
            string error;
            Assert.Equal(0, k.EjecutarSQL(new object[] { "SELECT nombre FROM per1" }, out datos, out error));
            Assert.Equal("uno", ((object[])((object[])datos)[0])[0]);
        }

        [Fact]
        public void SesionPerdida_LosDemasInformanLaInactividad()
        {
            // Other calls fail after a restart with TimeoutException and this text; the gap after
            // the type name is none for Generic and two spaces for BuscarFechaServidor, and each
            // case needs a new client.
            const string inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
            var k = Conectar();
            ReiniciarServidor();
            object datos;
            var ex = Assert.Throws<COMException>(() => k.Generic(new object[] { 1 }, out datos));
            Assert.Equal("System.TimeoutException" + inactividad, ex.Message);
            k = Conectar();
            ReiniciarServidor();
            ex = Assert.Throws<COMException>(() => k.BuscarFechaServidor());
            Assert.Equal("System.TimeoutException  " + inactividad, ex.Message);
            k = Conectar();
            ReiniciarServidor();
            string error;
            // ProgramLogin on a lost session does not throw: it returns 0, sets datos to 0 and
            // gives a non-empty error.
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            Assert.Equal(0, datos);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            var k = Conectar();
            k.Dispose();
            // After Dispose a call fails with ObjectDisposedException, delivered as a
            // COMException.
            var ex = Assert.Throws<COMException>(() => k.BuscarFechaServidor());
            Assert.StartsWith("System.ObjectDisposedException", ex.Message);
        }
    }
}
