namespace ConnectionProvider
{
    /// <summary>
    /// A packet that travels between the host and its clients
    /// </summary>
    public interface IPackage
    {
    }
}
