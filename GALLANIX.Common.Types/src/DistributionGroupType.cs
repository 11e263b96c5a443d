namespace GALLANIX.Common.Types {
    /// <summary>
    /// Numbering starts at 1, so default(DistributionGroupType) is not a defined member.
    /// </summary>
    public enum DistributionGroupType {                                // IxtaDex Distribution Group Type
        Distribution = 1,                              // Distribution List
        Security = 2                                   // Security Group
    }
}
