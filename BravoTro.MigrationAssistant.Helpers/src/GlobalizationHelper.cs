using System;
using System.Globalization;

namespace BravoTro.MigrationAssistant.Helpers
{
    public static class GlobalizationHelper
    {
        /// <summary>
        /// The culture of that name, or null when the name is not one.
        /// </summary>
        public static CultureInfo TryCreateCultureFromName(string name)
        {
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
