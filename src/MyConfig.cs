/*
 * Reads and writes the program's INI settings (Config.ini beside the exe). Managed code in place of
 * the Windows profile calls, which don't exist under Mono: sections are "[name]" lines, keys are
 * "key=value" lines, and a write adds or replaces one key while keeping the file's other lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EnergyTest
{
    public static class MyConfig
    {
        public static string IniFilePath = "";

        private static readonly object locker = new object();

        /// <summary>
        /// Reads one key of one section; a missing file, section or key gives "".
        /// </summary>
        public static void GetValue(string section, string key, out string value)
        {
            value = "";
            lock (locker)
            {
                if (!File.Exists(IniFilePath)) return;
                string current = null;
                foreach (string raw in File.ReadAllLines(IniFilePath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        current = line.Substring(1, line.Length - 2);
                    else if (current == section && line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    {
                        value = line.Substring(line.IndexOf('=') + 1).Trim();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Sets one key of one section in the file at path, adding the section or the key when missing.
        /// </summary>
        public static void WritePrivateProfileString(string section, string key, string value, string path)
        {
            lock (locker)
            {
                List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
                string current = null;
                int end = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i].Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        current = line.Substring(1, line.Length - 2);
                    else if (current == section && line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
                        return;
                    }
                    if (current == section && line != "") end = i;
                }
                if (end < 0)
                {
                    lines.Add("[" + section + "]");
                    end = lines.Count - 1;
                }
                lines.Insert(end + 1, key + "=" + value);
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
        }
    }
}
