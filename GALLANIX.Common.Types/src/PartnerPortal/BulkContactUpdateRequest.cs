/*
 * Request to update many contacts of one order at once. Contacts starts as an empty list, while
 * every string field starts null.
 */
using System.Collections.Generic;

namespace GALLANIX.Common.Types.PartnerPortal {
    public class BulkContactUpdateRequest {
        public string OrderId { get; set; }
        public List<string> Contacts { get; set; }

        public bool CreateAlias { get; set; }
        public string UpdateDomain { get; set; }
        public string UpdateEmailAddressFormat { get; set; }

        public string AddressType { get; set; }
        public string AddressData { get; set; }
        public string MigrateEmail { get; set; }

        /// <summary>
        /// Creates the list so callers can add contacts without checking for null first.
        /// </summary>
        public BulkContactUpdateRequest() {
            Contacts = new List<string>();
        }
    }
}
