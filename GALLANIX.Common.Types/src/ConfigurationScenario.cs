/*
 * Marks whether a configuration applies as source, as target, or neither.
 */
namespace GALLANIX.Common.Types {
    public enum ConfigurationScenario {
        NA,AsSource,AsTarget
    }
}
