namespace CV.GLL.Common.Net
{
    /// <summary>
    /// What an Exchange autodiscover answer gives for Outlook: the mailbox server (EXCH) and the
    /// Outlook Anywhere proxy (EXPR).
    /// </summary>
    public class AutodiscoverResponse
    {
        public string Server { get; set; }
        public string Proxy { get; set; }
    }
}
