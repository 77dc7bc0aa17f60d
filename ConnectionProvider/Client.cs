using System.Net.Sockets;

namespace ConnectionProvider
{
    /// <summary>
    /// A user logged in to the host
    /// </summary>
    public class Client
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public Socket WorkSocket { get; set; }
    }
}
