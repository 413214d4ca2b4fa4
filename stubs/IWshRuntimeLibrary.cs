// Stand-in for IWshRuntimeLibrary, the Windows Script Host's COM library, which is not on this machine. A shortcut
// keeps its TargetPath, WorkingDirectory and IconLocation in a plain text file of its own format, a Name=value line
// each; it is not Windows' .lnk format. It holds only the members that SQLUpdater calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        string IconLocation { get; set; }

        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// The shortcut in the file at path, read where the file exists.
        /// </summary>
        public object CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string path;

            public WshShortcut(string path)
            {
                this.path = path;
                Dictionary<string, string> values = new Dictionary<string, string>();
                if (File.Exists(path))
                {
                    values = File.ReadAllLines(path).Where(line => line.Contains("=")).ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
                }
                TargetPath = Value(values, "TargetPath");
                WorkingDirectory = Value(values, "WorkingDirectory");
                IconLocation = Value(values, "IconLocation");
            }

            public string TargetPath { get; set; }

            public string WorkingDirectory { get; set; }

            public string IconLocation { get; set; }

            private static string Value(Dictionary<string, string> values, string name)
            {
                string value;
                return values.TryGetValue(name, out value) ? value : string.Empty;
            }

            public void Save()
            {
                File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
            }
        }
    }
}
