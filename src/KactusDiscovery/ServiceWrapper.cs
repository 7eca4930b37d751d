namespace KactusDiscovery
{
    using System.ServiceModel;
    
    /// <summary>
    /// Creates the sessionful channel of contract T to the application server at host valueA and
    /// port valueB, on net.tcp://{valueA}:{valueB}/{name of T}. The contract requires a session,
    /// so the binding is NetTcpBinding; it carries no Windows credentials.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address);
            this.Channel = factory.CreateChannel();
        }
        
        public T Channel { get; private set; }
    }
}
