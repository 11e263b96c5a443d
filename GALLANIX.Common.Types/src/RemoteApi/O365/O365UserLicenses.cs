/*
 * License change for one user: licenses to add, licenses to remove, and per-license options.
 */
using System;
using Microsoft.Online.Administration;

namespace GALLANIX.Common.Types.RemoteApi.O365 {
    public class O365UserLicenses {
        public Guid ObjectId { get; set; }
        public string[] AddLicenses { get; set; }
        public string[] RemoveLicenses { get; set; }
        public LicenseOption[] LicenseOptions { get; set; }
    }

}
