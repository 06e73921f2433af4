namespace MM.Framework.Utils.Net
{
    public class ProxySettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
