// Does the client program's part: drives ComServerProxy as a client would through COM.
// Usage: dotnet run --project example -- <host> <port> <user>
namespace Example
{
    using System;
    using System.Runtime.InteropServices;
    using ProgramGateway;
    
    /// <summary>
    /// Expects host, port and user as args[0] to args[2]; with fewer, the index throws
    /// IndexOutOfRangeException, which the catch below does not take, though the finally still
    /// disposes the proxy.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ComServerProxy proxy = new ComServerProxy();
            try
            {
                // Set_Appserver has to come first and the login right after it, because the server
                // in this repository faults every other operation of a session that has not logged
                // in.
                proxy.Set_Appserver(args[0], args[1]);
                object dataOut;
                string error;
                int login = proxy.ProgramLogin(new object[] { args[2], "" }, out dataOut, out error);
                Console.WriteLine("ProgramLogin: " + login + " " + Show(dataOut) + " " + error);
                int sql = proxy.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS Empleados (Codigo INTEGER PRIMARY KEY, Nombre TEXT)" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL: " + sql + " " + Show(dataOut) + " " + error);
                int errorCount;
                object ownerData = null;
                object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
                // A MaxErrors of -1 sets no limit on failed rows; each inner array of delta is one
                // row, written with INSERT OR REPLACE on the key, so a rerun still leaves two
                // rows.
                object applied = proxy.AS_ApplyUpdates("Empleados", delta, -1, out errorCount, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + Show(applied) + ", " + errorCount + " errors");
                int recsOut;
                object parameters = DBNull.Value;
                object records = proxy.AS_GetRecords("Empleados", -1, out recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " records " + Show(records));
                Console.WriteLine("BuscarFechaServidor: " + proxy.BuscarFechaServidor());
            }
            catch (COMException e)
            {
                Console.WriteLine("COMException: " + e.Message);
            }
            finally
            {
                proxy.Dispose();
            }
        }
        
        /// <summary>
        /// Formats nested arrays recursively, DBNull as Null and anything else with
        /// Convert.ToString, so a row array { 1, "Ana" } prints as { 1, Ana }.
        /// </summary>
        private static string Show(object value)
        {
            object[] values = value as object[];
            if (values == null)
            {
                return value is DBNull ? "Null" : Convert.ToString(value);
            }
            return "{ " + string.Join(", ", Array.ConvertAll(values, Show)) + " }";
        }
    }
}
