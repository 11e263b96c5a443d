/*
 * Declares enumerations used in web service data contracts. Each member carries EnumMember with no
 * explicit value, so it is serialized by its name.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Underlying values follow declaration order from 0 (intermediate is 0, RedemptionFinal is 6),
    /// so reordering changes the numbers.
    /// </summary>
    [DataContract]
    public enum migrationUpdateMarkEnum
    {
        [EnumMember]
        intermediate,
        [EnumMember]
        initial,
        [EnumMember]
        final,
        [EnumMember]
        normal,
        [EnumMember]
        None,
        [EnumMember]
        RedemptionInitial,
        [EnumMember]
        RedemptionFinal
    };

    /// <summary>
    /// None and none, and required and Required, are distinct members.
    /// </summary>
    [DataContract]
    public enum InterventionLevelEnum
    {
        [EnumMember]
        None,
        [EnumMember]
        NoIssue,
        [EnumMember]
        none,
        [EnumMember]
        ReportOnly,
        [EnumMember]
        recommended,
        [EnumMember]
        Warning,
        [EnumMember]
        PartnerLevel,
        [EnumMember]
        IssuePostRedemption,
        [EnumMember]
        IssuePostRedemptionUrgent,
        [EnumMember]
        IssuePostRedemptionCritical,
        [EnumMember]
        required,
        [EnumMember]
        Required,
        [EnumMember]
        HardStop,
        [EnumMember]
        Engineer_Attention_Required_Immediately
    };
}
