using System;
using System.Net;
using System.Net.Sockets;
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
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            host = AppServer.KEdOmetaWCF.Abrir(int.Parse(puerto), "admin", "clave");
        }

        public void Dispose()
        {
            host.Abort();
        }

        KEdOmeta Conectar()
        {
            var k = new KEdOmeta();
            k.Set_Appserver("127.0.0.1", puerto);
            object datos;
            string error;
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            return k;
        }

        [Fact]
        public void ProgramLogin_AceptaLaClaveYRechazaOtra()
        {
            var k = new KEdOmeta();
            k.Set_Appserver("127.0.0.1", puerto);
            object datos;
            string error;
            Assert.Equal(1, k.ProgramLogin(new object[] { "admin", "otra" }, out datos, out error));
            Assert.Equal("Usuario o clave no validos", error);
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            Assert.Equal("admin", ((object[])datos)[0]);
        }
    }
}
