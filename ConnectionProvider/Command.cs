namespace ConnectionProvider
{
    /// <summary>
    /// A command from a client, such as 'login', 'create', 'join' or 'delete'
    /// </summary>
    public class Command : IPackage
    {
        public string Name { get; set; }
        public string Param { get; set; }
    }
}
