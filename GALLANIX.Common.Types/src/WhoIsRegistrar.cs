/*
 * Serializable holder for registrar details and raw WHOIS text. The constructor sets all four
 * strings to empty, so readers never see null unless a caller assigns it.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable()]
    public class WhoIsRegistrar
    {
        public string WhoIsServer { get; set; }
        public string RegistrarName { get; set; }
        public string RegistrarUrl { get; set; }
        public string FullWhoisContent { get; set; } // Content which may or may not be useful

        public WhoIsRegistrar()
        {
            WhoIsServer = string.Empty;
            RegistrarName = string.Empty;
            RegistrarUrl = string.Empty;
            FullWhoisContent = string.Empty;
        }
    }
}
