// Stand-in for the remote application server behind the IRemoteDataService contract, run under
// Mono: mono AppServer.exe <port>. It serves net.tcp://127.0.0.1:<port>/IRemoteDataService with one
// session per channel and keeps its data in one in-memory SQLite database, where a provider name
// is a table's name. Mono's dispatcher ignores [ServiceKnownType], so every request goes through
// one untyped operation that reads and writes the parameters with object[] as a known type.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Xml;
    using Mono.Data.Sqlite;
    using ProgramGateway.ServiceReference;
    
    [ServiceContract(Namespace = "http://kactus", SessionMode = SessionMode.Required)]
    public interface IUntypedService
    {
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message Process(Message request);
    }
    
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class RemoteDataService : IUntypedService, IRemoteDataService
    {
        private const string Namespace = "http://kactus";
        private static readonly Type[] KnownTypes = { typeof(object[]) };
        private static SqliteConnection database;
        private bool loggedIn;
        
        public static void Open()
        {
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            Execute("CREATE TABLE Llamadas (Operacion TEXT, Valores TEXT)");
        }
        
        public Message Process(Message request)
        {
            MethodInfo method = typeof(IRemoteDataService).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            object result;
            try
            {
                XmlDictionaryReader reader = request.GetReaderAtBodyContents();
                reader.ReadStartElement(method.Name, Namespace);
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        args[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(reader);
                    }
                }
                if (!this.loggedIn && method.Name != "ProgramLogin")
                {
                    throw new FaultException("La sesión no ha iniciado: llame primero a ProgramLogin");
                }
                lock (database)
                {
                    result = method.Invoke(this, args);
                }
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException ? e.InnerException : e;
                MessageFault fault = MessageFault.CreateFault(FaultCode.CreateSenderFaultCode(null), inner.Message);
                return Message.CreateMessage(request.Version, fault, request.Headers.Action + "Fault");
            }
            return Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new ResponseWriter(method, result, args));
        }
        
        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Namespace, KnownTypes);
        }
        
        /// <summary>Writes NameResponse: NameResult, then the out and ref parameters in order.</summary>
        private class ResponseWriter : BodyWriter
        {
            private readonly MethodInfo method;
            private readonly object result;
            private readonly object[] args;
            
            public ResponseWriter(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }
            
            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(this.method.Name + "Response", Namespace);
                if (this.method.ReturnType != typeof(void))
                {
                    Serializer(this.method.ReturnType, this.method.Name + "Result").WriteObject(writer, this.result);
                }
                ParameterInfo[] parameters = this.method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                    {
                        Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, this.args[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }
        
        private static SqliteCommand Command(string sql, IEnumerable<object> values)
        {
            SqliteCommand command = database.CreateCommand();
            command.CommandText = sql;
            foreach (object value in values)
            {
                command.Parameters.Add(new SqliteParameter { Value = value });
            }
            return command;
        }
        
        private static int Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }
        
        private static object[] Query(string sql, IEnumerable<object> values, int count)
        {
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                return Rows(reader, count);
            }
        }
        
        /// <summary>At most count rows (all when count is -1), each an object[]; NULL is null.</summary>
        private static object[] Rows(SqliteDataReader reader, int count)
        {
            List<object> rows = new List<object>();
            while ((count == -1 || rows.Count < count) && reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
            return rows.ToArray();
        }
        
        private static string Table(string providerName)
        {
            return "\"" + providerName.Replace("\"", "\"\"") + "\"";
        }
        
        private static object[] Values(object value)
        {
            return value as object[] ?? (value == null ? new object[0] : new[] { value });
        }
        
        private static object[] FirstColumn(string sql, params object[] values)
        {
            return Query(sql, values, -1).Select(row => ((object[])row)[0]).ToArray();
        }
        
        private static object[] Columns(string providerName)
        {
            return FirstColumn("SELECT name FROM pragma_table_info(?)", providerName);
        }
        
        private static void Record(string operation, object[] values)
        {
            Execute("INSERT INTO Llamadas VALUES (?, ?)", operation, string.Join(",", values));
        }
        
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errors = new List<object>();
            ErrorCount = 0;
            foreach (object[] row in Values(Delta))
            {
                if (MaxErrors != -1 && ErrorCount > MaxErrors)
                {
                    break;
                }
                try
                {
                    Execute("INSERT OR REPLACE INTO " + Table(ProviderName) + " VALUES (" + string.Join(", ", row.Select(v => "?")) + ")", row);
                }
                catch (SqliteException e)
                {
                    ErrorCount++;
                    errors.Add(e.Message);
                }
            }
            return errors.Count == 0 ? null : errors.ToArray();
        }
        
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] rows = Query(CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText, Params, Count);
            RecsOut = rows.Length;
            return rows;
        }
        
        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }
        
        public object AS_GetProviderNames()
        {
            return string.Join(",", FirstColumn("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }
        
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(ProviderName);
        }
        
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object key = Values(Row)[0];
            string column = Table((string)Columns(ProviderName)[0]);
            return Query("SELECT * FROM " + Table(ProviderName) + " WHERE " + column + " = ?", new[] { key }, 1).FirstOrDefault();
        }
        
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Execute(CommandText, Values(Params));
        }
        
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Usuario no válido";
                return 1;
            }
            pDataOUT = new[] { pDataIN[0] };
            this.loggedIn = true;
            return 0;
        }
        
        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }
        
        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }
        
        public void ActualizarSalidas(string pStCodProg)
        {
            Record("ActualizarSalidas", new object[] { pStCodProg });
        }
        
        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(code => (object)(code + ".exe")).ToArray();
        }
        
        public int GenerarRMT(object[] pDataIN)
        {
            Record("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }
        
        public void AsignaEmpresa(object[] pDataIN)
        {
            Record("AsignaEmpresa", pDataIN);
        }
        
        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            try
            {
                using (SqliteCommand command = Command((string)pDataIN[0], pDataIN.Skip(1)))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    pDataOUT = Rows(reader, -1);
                    if (reader.FieldCount == 0)
                    {
                        reader.Close();
                        pDataOUT = new object[] { reader.RecordsAffected };
                    }
                }
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }
    }
    
    public static class Program
    {
        /// <summary>
        /// Keeps no channel. Mono's net.tcp listener reads the peer address of each channel it keeps
        /// before it takes a new connection; after a client aborts its channel that read throws, and
        /// the new connection is lost.
        /// </summary>
        private class AcceptedChannels : SynchronizedCollection<IDuplexSessionChannel>
        {
            /// <summary>
            /// Adds nothing, unlike SynchronizedCollection&lt;T&gt;, whose InsertItem inserts the
            /// item at the given index, so the listener's accepted_channels list never grows.
            /// </summary>
            protected override void InsertItem(int index, IDuplexSessionChannel item)
            {
            }
        }
        
        public static void Main(string[] args)
        {
            RemoteDataService.Open();
            ServiceHost host = new ServiceHost(typeof(RemoteDataService));
            string address = "net.tcp://127.0.0.1:" + args[0] + "/" + typeof(IRemoteDataService).Name;
            host.AddServiceEndpoint(typeof(IUntypedService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            object listener = host.ChannelDispatchers[0].Listener;
            listener = listener.GetType().GetField("inner_listener", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(listener);
            listener.GetType().GetField("accepted_channels", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(listener, new AcceptedChannels());
            Console.WriteLine("AppServer listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
