/*
 * Collects DNS facts about one domain: its own resolved host entry, name servers and MX hosts as
 * resolved entries, SPF strings, registrar details and a few flags. The string constructor
 * resolves the domain at once and lets resolution errors propagate. AddNameserver and AddMxRecord
 * also resolve each host, but they silently drop it when resolution fails, so those lists hold
 * only hosts that resolved.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace GALLANIX.Common.Types
{
    public class DomainInfo
    {
        public IPHostEntry DomainHost { get; set; }

        public string RegistrarName { get; set; }
        public string RegistrarUrl { get; set; }

        public List<IPHostEntry> NameServers { get; set; }
        public List<IPHostEntry> MxRecords { get; set; }
        public List<string> SpfRecords { get; set; }

        public Boolean O365TenantMayExist { get; set; }

        public IPHostEntry AutodiscoverUrl { get; set; }
        public IPHostEntry WwwUrl { get; set; }

        public Boolean UsesDNSSEC { get; set; }

        /// <summary>
        /// Null after the parameterless constructor until DomainHost is assigned.
        /// </summary>
        public string DomainName // Here for convenience
        {
            get
            {
                return DomainHost == null ? null : DomainHost.HostName;
            }
        }

        public DomainInfo()
        {
            NameServers = new List<IPHostEntry>();
            MxRecords = new List<IPHostEntry>();
            SpfRecords = new List<string>();
            O365TenantMayExist = false;
        }

        public DomainInfo(string domainName)
        {
            // Dns.GetHostAddresses throws for a name that cannot be resolved, so this constructor
            // fails instead of leaving DomainHost empty.
            DomainHost = new IPHostEntry() { HostName = domainName, AddressList = Dns.GetHostAddresses(domainName) };
            NameServers = new List<IPHostEntry>();
            MxRecords = new List<IPHostEntry>();
            SpfRecords = new List<string>();
            O365TenantMayExist = false;
        }

        public void AddNameserver(string sNS)
        {
            try
            {
                NameServers.Add(new IPHostEntry() { HostName = sNS, AddressList = Dns.GetHostAddresses(sNS) });
            }
            catch
            {
            }
        }

        public void AddMxRecord(string sMx)
        {
            try
            {
                MxRecords.Add(new IPHostEntry() { HostName = sMx, AddressList = Dns.GetHostAddresses(sMx) });
            }
            catch
            {
            }
        }
    }
}
