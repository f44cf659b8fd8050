namespace IMAPAgent
{
    /// <summary>
    /// One mail server of the site file.
    /// </summary>
    public class IMAPServer
    {
        public string Host;
        public int Port;
    }
}
