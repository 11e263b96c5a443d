/*
 * US time zones numbered from 772370000. Arizona is 772370003 yet is listed after Mountain, so
 * declaration order differs from numeric order.
 */
namespace GALLANIX.Common.Types {
    public enum TimeZoneType {
        UTC1000Hawaii = 772370000,
        UTC0900Alaska = 772370001,
        UTC0800PacificTime = 772370002,
        UTC0700MountainTime = 772370004,
        UTC0700Arizona = 772370003,
        UTC0600CentralTime = 772370005,
        UTC0500EasternTime = 772370006
    }
}
