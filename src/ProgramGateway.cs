/*
 * Exposes a remote data service to COM clients by forwarding each call over a WCF channel and
 * turning every error into a COMException. Set_Appserver must run first, because it builds the
 * channel that every operation uses. ProgramLogin then stores its input in g_data_in.
 * InicializaServer later rebuilds the channel from the saved host and port and replays that login.
 * Some operations retry once through InicializaServer when the channel drops. AS_ApplyUpdates,
 * AS_GetRecords and EjecutarSQL also retry after a timeout. The others raise the failure right
 * away, with the fixed inactivity text or the exception's own message.
 */
namespace ProgramGateway
{
    using System;
    using KactusDiscovery;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Converts COM-friendly arguments (plain object, DBNull) into the object[] shapes the service
    /// contract expects. It also converts results back for COM callers.
    /// </summary>
    [ComVisible(true)]
    [GuidAttribute("14C9468E-7FB6-441B-85FB-FFC4CD01B041")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KGnLgsadBD.KGnLgsad")]
    public class ComServerProxy : IComServerProxy, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Stays null until Set_Appserver runs. Any operation called before then fails on a null
        /// reference, which the general catch turns into a COMException naming that exception type.
        /// </summary>
        private ProgramGateway.ServiceReference.IRemoteDataService com;
        /// <summary>
        /// Fixed Spanish text saying the idle time was exceeded and asking the user to log in
        /// again. It follows the exception type name when a timeout or dropped link is not retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Last input passed to ProgramLogin, replayed by InicializaServer. It is stored even when
        /// the later cast or the call fails.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output of a replayed login; nothing else in this class reads it.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from the replayed login, used as the COMException message when that login is
        /// rejected.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Kept by Set_Appserver so InicializaServer can rebuild the same endpoint.
        /// </summary>
        private string g_host;
        private string g_port;
        
        public ComServerProxy()
        {
        }
        
        /// <summary>
        /// Rebuilds the channel from the last Set_Appserver values and replays the last
        /// ProgramLogin input. The contract requires a session, so a new channel starts logged out
        /// and must log in before any retry. Both Set_Appserver and ProgramLogin must have run
        /// before this is reached. A login result of 1, or a login that faulted the new channel, is
        /// raised as a COM error carrying the error text.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_host, this.g_port);
            // The || stops at a result of 1, so the channel state is checked only when the login
            // did not return 1. A channel failure during this login returns 0 instead of throwing,
            // and the Faulted check catches that case.
            if ((this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1) || (((System.ServiceModel.IClientChannel)(this.com)).State == System.ServiceModel.CommunicationState.Faulted))
            {
                throw new COMException(this.g_Txterror);
            }
        }
        
        /// <summary>
        /// A null result is sent back as DBNull.Value so the COM caller receives a Null variant
        /// rather than an empty object. A dropped link or a timeout rebuilds the channel and
        /// repeats the call once.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if ((result == null))
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // above the next one. Otherwise an error the service reports itself would trigger
                // a reconnect and a second update.
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // An exception thrown inside this catch block is not handled by the sibling
                // catches below. So a failure in the reconnect or the repeated call reaches the
                // caller as the original WCF or COM exception.
                this.InicializaServer();
                // ErrorCount and OwnerData come from this second call.
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if ((result == null))
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if ((result == null))
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (Exception gen)
            {
                // The type name and the message are joined with no separator, for example
                // "System.InvalidCastException" followed directly by the message.
                throw new COMException(gen.GetType().FullName + gen.Message);
            }
        }
        
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text is sent as an empty string.
            if ((CommandText == null))
            {
                CommandText = "";
            }
            // DBNull becomes an empty string, which the next step wraps as a one-element array.
            if ((Params is DBNull))
            {
                Params = "";
            }
            object[] parametros;
            // An object[] is passed as it is, and any other value is wrapped. For example, Params
            // = 5 is sent as { 5 }.
            if ((Params is object[]))
            {
                parametros = ((object[])(Params));
            }
            else
            {
                parametros = new object[1];
                parametros[0] = Params;
            }
            try
            {
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                // The caller's Params is replaced with an empty string after the call. The array
                // the service hands back through parametros is not returned to COM.
                Params = "";
                return result;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                // Repeats the call once with the same parametros after rebuilding and logging in
                // again.
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // A timeout here is retried like a dropped link, unlike in most other operations.
                this.InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + gen.Message));
            }
        }
        
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] parametros;
            // Any value other than DBNull is cast to object[] before the try. A non-array value
            // therefore reaches the caller as an InvalidCastException rather than a COMException.
            if ((Data is System.DBNull == false))
            {
                parametros = ((object[])(Data));
            }
            else
            {
                // DBNull is sent as a single empty string.
                parametros = new object[1];
                parametros[0] = "";
            }
            try
            {
                return this.com.AS_DataRequest(ProviderName, parametros);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only a dropped link is retried. A timeout is reported with the inactivity text.
                this.InicializaServer();
                return this.com.AS_DataRequest(ProviderName, parametros);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException(gen.GetType().FullName + gen.Message);
            }
        }
        
        public object AS_GetProviderNames()
        {
            try
            {
                // Retries once after a dropped link, the same way AS_DataRequest does.
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + gen.Message));
            }
        }
        
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by reference, so the service's value reaches the caller on
                // success or after the single retry.
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException(gen.GetType().FullName + gen.Message);
            }
        }
        
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is forwarded unchanged. Only a dropped link is retried.
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException(gen.GetType().FullName + gen.Message);
            }
        }
        
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // No operation is retried here. A dropped link is raised with its own message, and
                // Params and OwnerData are passed straight through by reference.
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                throw new COMException(c.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException(gen.GetType().FullName + gen.Message);
            }
        }
        
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast, so InicializaServer replays exactly what the caller
                // passed.
                this.g_data_in = p_data_in;
                // A non-array input fails this cast. The general catch then raises it with the
                // message alone, without the type name.
                object[] d_data_in = ((object[])(p_data_in));
                object[] d_data_out;
                int resultado = this.com.ProgramLogin(d_data_in, out d_data_out, out p_txtError);
                // The returned object[] is handed back as a plain object, which COM sees as an
                // array.
                p_data_out = d_data_out;
                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                // A dropped link or a timeout is not thrown. The method returns 0 with the reason
                // in p_txtError and 0 in p_data_out. InicializaServer raises it when the channel has
                // faulted.
                p_data_out = 0;
                p_txtError = c.Message;
                return 0;
            }
            catch (TimeoutException t)
            {
                p_data_out = 0;
                p_txtError = t.Message;
                return 0;
            }
            catch (Exception gen)
            {
                // Unlike other methods, this raises only the message, without the exception type
                // name.
                throw new COMException(gen.Message);
            }
        }
        
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] d_data_in;
            // DBNull is sent as a single empty string. Any other value is cast outside the try, so
            // a non-array input escapes as an InvalidCastException.
            if ((pDataIN is DBNull))
            {
                d_data_in = new object[1];
                d_data_in[0] = "";
            }
            else
            {
                d_data_in = ((object[])(pDataIN));
            }
            try
            {
                object[] d_data_out;
                int resultado = this.com.Generic(d_data_in, out d_data_out);
                pDataOUT = d_data_out;
                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                // No retry. A dropped link is reported as the type name followed by the inactivity
                // text, with no separator.
                throw new COMException(c.GetType().FullName + this.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException(gen.GetType().FullName + gen.Message);
            }
        }
        
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                // No retry. This method and the ones after it put two spaces between the type name
                // and the text.
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                throw new COMException(c.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + "  " + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + ("  " + gen.Message)));
            }
        }
        
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // The program code is forwarded as it is. Every failure becomes a COMException.
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                throw new COMException(c.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + "  " + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + ("  " + gen.Message)));
            }
        }
        
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument becomes a COMException with
                // the type name, two spaces and the message.
                object[] d_pArrPrograma = ((object[])(pArrPrograma));
                object[] d_pDataOUT;
                this.com.BuscarPathProgramaArreglo(d_pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out d_pDataOUT);
                // The output array is returned as a plain object for COM.
                pDataOUT = d_pDataOUT;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                throw new COMException(c.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + "  " + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + ("  " + gen.Message)));
            }
        }
        
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast sits inside the try for the same reason, so a non-array input is
                // reported as a COMException.
                object[] d_pDataIN = ((object[])(pDataIN));
                return this.com.GenerarRMT(d_pDataIN);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                throw new COMException(c.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + "  " + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + ("  " + gen.Message)));
            }
        }
        
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No value is returned. Success is shown only by the absence of a COMException.
                object[] d_pDataIN = ((object[])(pDataIN));
                this.com.AsignaEmpresa(d_pDataIN);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException c)
            {
                throw new COMException(c.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException t)
            {
                throw new COMException(t.GetType().FullName + "  " + this.Message);
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + ("  " + gen.Message)));
            }
        }
        
        /// <summary>
        /// Both a dropped link and a timeout rebuild the channel and repeat the call once. pDataOUT
        /// and pStError then come from the second call.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] d_pDataIN = ((object[])(pDataIN));
                object[] d_pDataOUT;
                int resultado = this.com.EjecutarSQL(d_pDataIN, out d_pDataOUT, out pStError);
                pDataOUT = d_pDataOUT;
                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                // The input is cast again because the first cast's variable is scoped to the try
                // block.
                object[] d_pDataIN = ((object[])(pDataIN));
                object[] d_pDataOUT;
                int resultado = this.com.EjecutarSQL(d_pDataIN, out d_pDataOUT, out pStError);
                pDataOUT = d_pDataOUT;
                return resultado;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object[] d_pDataIN = ((object[])(pDataIN));
                object[] d_pDataOUT;
                int resultado = this.com.EjecutarSQL(d_pDataIN, out d_pDataOUT, out pStError);
                pDataOUT = d_pDataOUT;
                return resultado;
            }
            catch (Exception gen)
            {
                throw new COMException((gen.GetType().FullName + ("  " + gen.Message)));
            }
        }
        
        /// <summary>
        /// The endpoint values are kept so InicializaServer can rebuild the channel later. Each
        /// call aborts the current channel and replaces it with a new one, which starts without a
        /// login.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            // Saved before the channel is built, so a later InicializaServer targets this endpoint
            // even if building the channel here fails.
            this.g_host = host;
            this.g_port = port;
            // Abort drops the old channel without the close exchange, which also works on a
            // faulted channel. Calls still in progress on it then fail.
            if ((this.com != null))
            {
                ((System.ServiceModel.IClientChannel)(this.com)).Abort();
            }
            // The new channel has no session yet. ProgramLogin must run again before the data
            // operations.
            this.com = new ServiceWrapper<ProgramGateway.ServiceReference.IRemoteDataService>(host, port).Channel;
        }
        
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        
        public void Dispose()
        {
            // Nothing is done if Set_Appserver never ran.
            if ((this.com != null))
            {
                // Closing a faulted channel throws, so a faulted channel is aborted instead.
                if ((((System.ServiceModel.IClientChannel)(this.com)).State == System.ServiceModel.CommunicationState.Faulted))
                {
                    ((System.ServiceModel.IClientChannel)(this.com)).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)(this.com)).Close();
                }
            }
        }
    }
    
    /// <summary>
    /// COM contract for the login, setup and custom operations. The AS_ methods are not declared
    /// here.
    /// </summary>
    [ComVisible(true)]
    [GuidAttribute("67F06D90-DBED-4ED1-BE18-F7DAB3DA2E68")]
    public interface IComServerProxy
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel.
        /// </summary>
        void Set_Appserver(string host, string port);
        /// <summary>
        /// Returns the service's result code. A dropped link or a timeout returns 0 with the reason
        /// in p_txtError instead of raising.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        /// <summary>
        /// The service's own error text comes back in pStError, separate from any COMException.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
