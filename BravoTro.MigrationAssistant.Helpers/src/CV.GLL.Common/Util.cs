using System.IO;
using System.Linq;

namespace CV.GLL.Common
{
    public static class Util
    {
        /// <summary>
        /// Replaces every character that may not stand in a file name on this system with '_'.
        /// </summary>
        public static string ReplaceInvalidFilenameChars(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
