/*
 * Named tuning presets with values spaced by ten. The numbers follow declaration order, not any
 * ranking of throughput.
 */
namespace GALLANIX.Common.Types {

    public enum NamedConfiguration {
        Default = 10,
        HighThroughput = 20,
        LowThroughput = 30,
        ExtremelyLowThroughput = 40,
        LowConcurrency = 50,
        HighConcurrency = 60,
        QuickScan = 70,
        BigChunk = 80,
        MediumThroughput = 90,
        Serial = 100,
        Debug = 110,
        BigScan = 120,
        Symmetric = 130
    }

}
