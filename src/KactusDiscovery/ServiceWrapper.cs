namespace KactusDiscovery
{
    using System.ServiceModel;
    
    /// <summary>
    /// Creates the sessionful channel of contract T to the application server at the given host and
    /// port, on net.tcp://{host}:{port}/{name of T}. The contract requires a session,
    /// so the binding is NetTcpBinding; it carries no Windows credentials.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            EndpointAddress address = new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name);
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address);
            this.Channel = factory.CreateChannel();
        }
        
        public T Channel { get; private set; }
    }
}
