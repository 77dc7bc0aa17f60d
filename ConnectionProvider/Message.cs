namespace ConnectionProvider
{
    /// <summary>
    /// A chat message of a user, relayed to the sender's channel
    /// </summary>
    public class Message : IPackage
    {
        public string User { get; set; }
        public string Content { get; set; }
    }
}
