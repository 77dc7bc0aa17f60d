using System.Collections.Generic;

namespace ConnectionProvider
{
    /// <summary>
    /// A chat channel and the clients in it
    /// </summary>
    public class Channel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<Client> Clients { get; } = new List<Client>();
    }
}
