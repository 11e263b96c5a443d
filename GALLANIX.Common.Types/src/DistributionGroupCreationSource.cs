using System;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types {
    /// <summary>
    /// Values start at 772370000 and follow the pattern used by other enums here, so the numbers
    /// must stay as they are when read from stored records. Listing order does not follow numeric
    /// order.
    /// </summary>
    [SerializableAttribute()]
    [DataContract()]
    public enum DistributionGroupCreationSource {                      // The origin of the Distribution Group
        [EnumMember()]
        Unknown = 0,
        [EnumMember()]
        DiscoveryService = 772370000,                  // From Discovery Service
        [EnumMember()]
        AddedManuallyByUserDuringOrder = 772370001,    // Added by user after Discovery Service
        [EnumMember()]
        AddedManuallyByUserInPartnerPortal = 772370005,// Added by user within partner portal
        [EnumMember()]
        SKOANutcracker = 772370002,                    // Discovered using Nutcracker
        [EnumMember()]
        Voltron = 772370003,                           // Discovered using Voltron
        [EnumMember()]
        AddedManuallybyBravoTro = 772370004,            // Manually added to IxtaDex by IxtaDex Tech
        [EnumMember()]
        CRMGatherBusinessRules = 772370006,            // Distribution Group originated from CRM when getting additional business rules. SEE IxtaDex.CRM.SyncHelpers.UpdateDistributonGroupMemberships
        [EnumMember()]
        SKEA = 772370007                               // Added by Enterprise Agreement estimator process
    }
}
