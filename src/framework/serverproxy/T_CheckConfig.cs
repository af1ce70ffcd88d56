namespace com.branovik.agent.framework.serverproxy
{
    /// <summary>
    /// One line of the server's check-config reply: a config type, its signature and its properties.
    /// </summary>
    public class T_CheckConfig
    {
        public string Configtype { get; set; }
        public string Signature { get; set; }
        public string[] Properties { get; set; }
    }
}
