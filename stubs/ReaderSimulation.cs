// Stand-in support: the reader simulation that the stand-ins of GemCard and WMI share with the
// reader engine stand-in (ole32.c). The folder named by RAVKAV_READERS (default "readers" under
// the working directory) holds one sub-folder a connected reader, ordered by name; "card/" inside
// a reader folder is the card in it.
using System;
using System.IO;
using System.Linq;

namespace RavKav.Stubs
{
    internal static class ReaderSimulation
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("RAVKAV_READERS");
                return string.IsNullOrEmpty(folder) ? "readers" : folder;
            }
        }

        public static string[] Readers()
        {
            if (!Directory.Exists(Folder))
                return new string[0];
            return Directory.GetDirectories(Folder).Select(Path.GetFileName).Where(name => !name.StartsWith("."))
                .OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        public static bool HasCard(string reader)
        {
            return Directory.Exists(Path.Combine(Folder, reader, "card"));
        }
    }
}
