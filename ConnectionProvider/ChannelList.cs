namespace ConnectionProvider
{
    /// <summary>
    /// The channels and their users, as 'name#id@user#id+user#id+;' for each channel
    /// </summary>
    public class ChannelList : IPackage
    {
        public string Channels { get; set; }

        public ChannelList()
        {
        }

        public ChannelList(string channels)
        {
            Channels = channels;
        }
    }
}
