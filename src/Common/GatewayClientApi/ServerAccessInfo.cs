namespace WebPortal.Common.GatewayClientApi
{
    /// <summary>
    /// A server that the local service lets a user reach.
    /// </summary>
    public class ServerAccessInfo
    {
        public string Name { get; set; }
        public string Uri { get; set; }
    }
}
