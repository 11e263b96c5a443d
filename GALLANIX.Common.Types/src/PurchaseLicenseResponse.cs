/*
 * Results of an attempt to purchase a license, with Error as the zero default.
 */
namespace GALLANIX.Common.Types {
    public enum PurchaseLicenseResponse {
        Error = 0,
        AlreadyPurchased = 1,
        JustPurchased = 2,
        CreatedAlert = 3,
        AutomationScriptException = 4
    }
}
