/*
 * Plain settable container for processor architecture, manufacturer, processor ID and motherboard
 * ID strings, with no logic.
 */
namespace BravoTro.MigrationAssistant.Helpers
{
    public class CPUInfo
    {
        public string Architecture { get; set; }
        public string Manufacturer { get; set; }
        public string ProcessorID { get; set; }
        public string MotherboardID { get; set; }
    }
}
