/*
 * Pairs a registry key with a value name and a new value, and RegistryList is simply a list of
 * these pairs.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class RegistryEntry
    {
        public RegistryKey key = null;
        public string valueName = null;
        public object newValue = null;
    }

    public class RegistryList : List<RegistryEntry> { }
}
