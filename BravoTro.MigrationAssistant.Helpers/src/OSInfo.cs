/*
 * Holds operating system name, service pack text and version for display.
 */
using System;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class OSInfo
    {
        public string Name { get; set; }
        public string ServicePacks { get; set; }
        public Version Version { get; set; }

        public override String ToString()
        {
            // Null properties print as empty text, leaving extra spaces.
            return string.Format("{0} {1} {2}", this.Name, this.ServicePacks, this.Version);
        }
    }
}
