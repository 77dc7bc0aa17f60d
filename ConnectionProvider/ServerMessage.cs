namespace ConnectionProvider
{
    /// <summary>
    /// A text sent by the server
    /// </summary>
    public class ServerMessage : IPackage
    {
        public string Content { get; set; }

        public ServerMessage()
        {
        }

        public ServerMessage(string content)
        {
            Content = content;
        }
    }
}
