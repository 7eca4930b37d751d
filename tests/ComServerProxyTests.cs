/*
 * Runs the application server under Mono as an xUnit class fixture shared by every test of
 * ComServerProxyTests, and drives ComServerProxy against it over 127.0.0.1. The fixture picks a
 * free port once, starts the process and waits for its first output line; Restart kills it and
 * starts it on the same port, which drops every session. Each test builds its own proxy through
 * Connect or WithTable. The server keeps one in-memory database for its whole run, so each test
 * that creates a table uses a name no other test uses. The assertions fix how the proxy maps
 * values both ways (DBNull as empty text, null as DBNull), how server faults and dropped links
 * reach the client as COMException, and when it reconnects and logs in again.
 */
namespace ProgramGateway.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using Xunit;
    
    /// <summary>Runs the stand-in application server under Mono on a free port of 127.0.0.1.</summary>
    public sealed class AppServerFixture : IDisposable
    {
        /// <summary>
        /// Replaced on each Start, so Dispose always acts on the latest process.
        /// </summary>
        private Process process;
        
        public AppServerFixture()
        {
            // Binding port 0 makes the system choose a free port; the listener is stopped at once
            // so that the server process can bind the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            this.Start();
        }
        
        public string Port { get; private set; }
        
        public void Start()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "AppServer", "AppServer.exe") + " " + this.Port);
            start.RedirectStandardOutput = true;
            this.process = Process.Start(start);
            // ReadLine blocks until the server prints its first line, which it does only after its
            // host opens, so a passing assert means the endpoint already listens; a process that
            // dies first gives null and fails the assert.
            Assert.StartsWith("AppServer listening", this.process.StandardOutput.ReadLine());
        }
        
        /// <summary>Stops the server and starts it again on the same port: every session is dropped.</summary>
        public void Restart()
        {
            // Dispose waits for the old process to exit, so the port is released before the new
            // one binds it; the new database is empty.
            this.Dispose();
            this.Start();
        }
        
        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
        }
    }
    
    public class ComServerProxyTests : IClassFixture<AppServerFixture>
    {
        /// <summary>
        /// Text expected in the messages of calls that fail after a dropped link and are not
        /// retried.
        /// </summary>
        private const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        private readonly AppServerFixture server;
        
        public ComServerProxyTests(AppServerFixture server)
        {
            this.server = server;
        }
        
        /// <summary>
        /// The login result is ignored: an empty user still yields a proxy whose login failed,
        /// which the reconnect test relies on.
        /// </summary>
        private ComServerProxy Connect(string user)
        {
            ComServerProxy proxy = new ComServerProxy();
            proxy.Set_Appserver("127.0.0.1", this.server.Port);
            object dataOut;
            string error;
            proxy.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error);
            return proxy;
        }
        
        /// <summary>Creates the table with two rows through EjecutarSQL.</summary>
        private ComServerProxy WithTable(string table)
        {
            ComServerProxy proxy = this.Connect("ana");
            object dataOut;
            string error;
            // No IF NOT EXISTS here, so each table name can be created only once per server run.
            Assert.Equal(0, proxy.EjecutarSQL(new object[] { "CREATE TABLE " + table + " (Codigo INTEGER PRIMARY KEY, Nombre TEXT)" }, out dataOut, out error));
            Assert.Equal(0, proxy.EjecutarSQL(new object[] { "INSERT INTO " + table + " VALUES (?, ?), (?, ?)", 1, "Ana", 2, "Luis" }, out dataOut, out error));
            // For a statement without result columns, the server answers with the affected row
            // count as the only element: two inserted rows give { 2 }.
            Assert.Equal(new object[] { 2 }, dataOut);
            return proxy;
        }
        
        private static object[] Records(ComServerProxy proxy, string table)
        {
            int recsOut;
            object parameters = DBNull.Value;
            object ownerData = null;
            // An empty CommandText makes the server read the whole table.
            return (object[])proxy.AS_GetRecords(table, -1, out recsOut, 0, "", ref parameters, ref ownerData);
        }
        
        [Fact]
        public void SetAppserverBuildsANewSessionThatMustLogIn()
        {
            ComServerProxy proxy = new ComServerProxy();
            proxy.Set_Appserver("127.0.0.1", this.server.Port);
            // Before any login, the server's fault text reaches the client as the COMException
            // message, with no exception type name in front.
            COMException fault = Assert.Throws<COMException>(() => proxy.BuscarFechaServidor());
            Assert.Contains("ProgramLogin", fault.Message);
            Assert.DoesNotContain("System.", fault.Message);
            
            proxy = this.Connect("ana");
            // Setting the server again builds a new session, so the earlier login does not carry
            // over and the next call faults.
            proxy.Set_Appserver("127.0.0.1", this.server.Port);
            Assert.Throws<COMException>(() => proxy.AsignaEmpresa(new object[] { "01" }));
        }
        
        [Fact]
        public void ProgramLoginReturnsTheServersCodeDataAndText()
        {
            ComServerProxy proxy = new ComServerProxy();
            proxy.Set_Appserver("127.0.0.1", this.server.Port);
            object dataOut;
            string error;
            Assert.Equal(1, proxy.ProgramLogin(new object[] { "", "clave" }, out dataOut, out error));
            Assert.Equal("Usuario no válido", error);
            Assert.Equal(0, proxy.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, dataOut);
            // A bare string in place of the data array is rejected with COMException.
            Assert.Throws<COMException>(() => proxy.ProgramLogin("ana", out dataOut, out error));
        }
        
        [Fact]
        public void AsGetRecordsWrapsParamsAndReturnsThemAsEmptyText()
        {
            ComServerProxy proxy = this.WithTable("Registros");
            int recsOut;
            object ownerData = null;
            object parameters = DBNull.Value;
            // A Count of 1 stops after the first row; SQLite INTEGER values come back as long,
            // hence 1L, and the DBNull Params comes back as empty text.
            object rows = proxy.AS_GetRecords("Registros", 1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, rows);
            Assert.Equal(1, recsOut);
            Assert.Equal("", parameters);
            
            // A lone value is sent as a single parameter: 2 binds to the one ? and selects Luis.
            parameters = 2;
            rows = proxy.AS_GetRecords("Registros", -1, out recsOut, 0, "SELECT Nombre FROM Registros WHERE Codigo = ?", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { "Luis" } }, rows);
            
            parameters = new object[] { 1, "Ana" };
            rows = proxy.AS_GetRecords("Registros", -1, out recsOut, 0, "SELECT Codigo FROM Registros WHERE Codigo = ? AND Nombre = ?", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L } }, rows);
            // Params comes back as empty text even after an array was sent.
            Assert.Equal("", parameters);
        }
        
        [Fact]
        public void AsApplyUpdatesReturnsNullAsDBNullAndTheServersErrors()
        {
            ComServerProxy proxy = this.WithTable("Cambios");
            int errorCount;
            object ownerData = null;
            object result = proxy.AS_ApplyUpdates("Cambios", new object[] { new object[] { 3, "Eva" } }, -1, out errorCount, ref ownerData);
            // With no failed row the server returns null, which the proxy hands on as DBNull; the
            // table then holds the two WithTable rows plus Eva.
            Assert.Equal(DBNull.Value, result);
            Assert.Equal(3, Records(proxy, "Cambios").Length);
            
            // { 4 } gives one value for two columns, so SQLite rejects it while { 5, "Ivan" } is
            // still written; the result holds the one error message.
            result = proxy.AS_ApplyUpdates("Cambios", new object[] { new object[] { 4 }, new object[] { 5, "Ivan" } }, -1, out errorCount, ref ownerData);
            Assert.Equal(1, errorCount);
            Assert.Single((object[])result);
        }
        
        [Fact]
        public void AsDataRequestSendsDBNullAsEmptyTextAndNeedsAnArray()
        {
            ComServerProxy proxy = this.Connect("ana");
            // DBNull is sent as empty text and echoed back as { "" }; a value that is neither an
            // array nor DBNull fails in the proxy with InvalidCastException, not COMException.
            Assert.Equal(new object[] { "" }, proxy.AS_DataRequest("Datos", DBNull.Value));
            Assert.Equal(new object[] { 1, "a" }, proxy.AS_DataRequest("Datos", new object[] { 1, "a" }));
            Assert.Throws<InvalidCastException>(() => proxy.AS_DataRequest("Datos", 1));
        }
        
        [Fact]
        public void ProviderMembersReachTheTable()
        {
            ComServerProxy proxy = this.WithTable("Proveedor");
            Assert.Contains("Proveedor", ((string)proxy.AS_GetProviderNames()).Split(','));
            object ownerData = "dueño";
            Assert.Equal(new object[] { "Codigo", "Nombre" }, proxy.AS_GetParams("Proveedor", ref ownerData));
            // The row is looked up by the table's first column, so 2 matches Codigo 2; the ref
            // OwnerData comes back unchanged.
            Assert.Equal(new object[] { 2L, "Luis" }, proxy.AS_RowRequest("Proveedor", 2, 0, ref ownerData));
            Assert.Equal("dueño", ownerData);
            
            object parameters = new object[] { 9, "Rosa" };
            proxy.AS_Execute("Proveedor", "INSERT INTO Proveedor VALUES (?, ?)", ref parameters, ref ownerData);
            Assert.Equal(3, Records(proxy, "Proveedor").Length);
        }
        
        [Fact]
        public void GenericSendsDBNullAsEmptyText()
        {
            ComServerProxy proxy = this.Connect("ana");
            object dataOut;
            // The server returns the length of what it received: DBNull arrives as one empty text,
            // giving 1.
            Assert.Equal(1, proxy.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
            Assert.Equal(2, proxy.Generic(new object[] { "a", 5 }, out dataOut));
            Assert.Equal(new object[] { "a", 5 }, dataOut);
        }
        
        [Fact]
        public void ProgramMembersReachTheServer()
        {
            ComServerProxy proxy = this.Connect("ana");
            // Client and server run on the same machine, so the server's clock is checked against
            // a one-minute window.
            Assert.InRange(proxy.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            
            object paths;
            proxy.BuscarPathProgramaArreglo(new object[] { "NOM01", "NOM02" }, "", "A", "ana", out paths);
            Assert.Equal(new object[] { "NOM01.exe", "NOM02.exe" }, paths);
            
            proxy.ActualizarSalidas("NOM01");
            Assert.Equal(2, proxy.GenerarRMT(new object[] { "RMT", 7 }));
            proxy.AsignaEmpresa(new object[] { "01" });
            object dataOut;
            string error;
            // Llamadas is shared by every test, so the IN filter keeps only this test's rows;
            // values are stored comma-joined, which makes { "RMT", 7 } read as RMT,7.
            proxy.EjecutarSQL(new object[] { "SELECT Operacion, Valores FROM Llamadas WHERE Valores IN (?, ?, ?)", "NOM01", "RMT,7", "01" }, out dataOut, out error);
            Assert.Equal(new object[] { new object[] { "ActualizarSalidas", "NOM01" }, new object[] { "GenerarRMT", "RMT,7" }, new object[] { "AsignaEmpresa", "01" } }, dataOut);
        }
        
        [Fact]
        public void EjecutarSQLReturnsRowsOrTheServersError()
        {
            ComServerProxy proxy = this.WithTable("Consulta");
            object dataOut;
            string error;
            Assert.Equal(0, proxy.EjecutarSQL(new object[] { "SELECT Nombre FROM Consulta WHERE Codigo = ?", 1 }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { "Ana" } }, dataOut);
            // A failing statement gives code 1 and the SQLite message, which names the missing
            // table.
            Assert.Equal(1, proxy.EjecutarSQL(new object[] { "SELECT * FROM NoExiste" }, out dataOut, out error));
            Assert.Contains("NoExiste", error);
        }
        
        [Fact]
        public void DroppedLinkReconnectsLogsInAgainAndRetries()
        {
            ComServerProxy proxy = this.WithTable("Antes");
            this.server.Restart();
            // The reconnected proxy reaches a fresh database, so the table made before the restart
            // is gone.
            Assert.DoesNotContain("Antes", (string)proxy.AS_GetProviderNames());
            
            object dataOut;
            string error;
            this.server.Restart();
            // The call made on the dropped link is retried after the reconnect and login and
            // returns its row; SELECT 1 yields a long.
            Assert.Equal(0, proxy.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { 1L } }, dataOut);
            
            this.server.Restart();
            object ownerData = null;
            Assert.NotNull(proxy.AS_GetParams("Llamadas", ref ownerData));
        }
        
        [Fact]
        public void ReconnectRaisesAFailedLoginWithTheServersText()
        {
            ComServerProxy proxy = this.Connect("");
            this.server.Restart();
            // The reconnect logs in with the empty user again, and the server's refusal text
            // becomes the exact COMException message.
            Assert.Equal("Usuario no válido", Assert.Throws<COMException>(() => proxy.AS_GetProviderNames()).Message);
        }
        
        [Fact]
        public void DroppedLinkThatIsNotRetriedReachesTheClientAsComException()
        {
            ComServerProxy proxy = this.Connect("ana");
            this.server.Restart();
            object dataOut;
            string error;
            // ProgramLogin itself is not retried after a drop: it returns 0 with dataOut set to 0
            // and an error text.
            Assert.Equal(0, proxy.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.NotEmpty(error);
            
            COMException generic = Assert.Throws<COMException>(() => proxy.Generic(DBNull.Value, out dataOut));
            // Generic's message joins the exception type name and the inactivity text with no
            // space, while BuscarFechaServidor's below puts two spaces between them.
            Assert.Matches("^System\\.ServiceModel\\.\\w+Exception" + Inactivity + "$", generic.Message);
            COMException date = Assert.Throws<COMException>(() => proxy.BuscarFechaServidor());
            Assert.Matches("^System\\.ServiceModel\\.\\w+Exception  " + Inactivity + "$", date.Message);
            object parameters = DBNull.Value;
            object ownerData = null;
            COMException execute = Assert.Throws<COMException>(() => proxy.AS_Execute("Llamadas", "SELECT 1", ref parameters, ref ownerData));
            // AS_Execute also fails with COMException, but its message lacks the inactivity text.
            Assert.DoesNotContain(Inactivity, execute.Message);
            
            proxy.Dispose();
        }
        
        [Fact]
        public void DisposeClosesTheChannelAndNeedsNoConnection()
        {
            // Dispose on a proxy that never connected does not throw.
            new ComServerProxy().Dispose();
            ComServerProxy proxy = this.Connect("ana");
            proxy.Dispose();
            // After Dispose, a call raises COMException whose message starts with the
            // ObjectDisposedException type name and two spaces.
            Assert.StartsWith("System.ObjectDisposedException  ", Assert.Throws<COMException>(() => proxy.BuscarFechaServidor()).Message);
        }
    }
}
