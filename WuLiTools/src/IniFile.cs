using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace WuLiTools
{
    /// <summary>
    /// Reads and writes an INI file. Every write goes through to the file at once, as the Windows
    /// profile calls do; section and key names are compared without regard to case.
    /// </summary>
    public class IniFile
    {
        public IniFile(string path)
        {
            INI_Datei = path;
        }

        public string INI_Datei { get; }

        /// <summary>
        /// The keys of a section, or null where the file or the section is missing.
        /// </summary>
        public static StringCollection GetSectionKeys(string path, string section)
        {
            List<string> lines = ReadLines(path);
            int start = FindSection(lines, section);
            if (start < 0)
            {
                return null;
            }

            var keys = new StringCollection();
            for (int i = start + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
            {
                string key = GetKey(lines[i]);
                if (key != null)
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// The value as a number; 0 where the key is missing or its value is not a number.
        /// </summary>
        public int ReadVal(string section, string key)
        {
            List<string> lines = ReadLines(INI_Datei);
            int index = FindKey(lines, section, key);
            if (index < 0)
            {
                return 0;
            }

            string line = lines[index];
            int.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), out int value);
            return value;
        }

        public void Write(string section, string key, string value)
        {
            List<string> lines = ReadLines(INI_Datei);
            string entry = key + "=" + value;
            int index = FindKey(lines, section, key);

            if (index >= 0)
            {
                lines[index] = entry;
            }
            else
            {
                int start = FindSection(lines, section);
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                else
                {
                    // After the last key of the section, before any blank lines that end it.
                    int insertAt = start + 1;
                    for (int i = start + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
                    {
                        if (lines[i].Trim().Length > 0)
                        {
                            insertAt = i + 1;
                        }
                    }
                    lines.Insert(insertAt, entry);
                }
            }

            File.WriteAllLines(INI_Datei, lines);
        }

        public void DeleteSetting(string section, string key)
        {
            List<string> lines = ReadLines(INI_Datei);
            int index = FindKey(lines, section, key);
            if (index >= 0)
            {
                lines.RemoveAt(index);
                File.WriteAllLines(INI_Datei, lines);
            }
        }

        private static List<string> ReadLines(string path)
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        private static bool IsSectionHeader(string line)
        {
            string trimmed = line.Trim();
            return trimmed.StartsWith("[") && trimmed.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (IsSectionHeader(trimmed) &&
                    string.Equals(trimmed.Substring(1, trimmed.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            int start = FindSection(lines, section);
            if (start < 0)
            {
                return -1;
            }

            for (int i = start + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
            {
                if (string.Equals(GetKey(lines[i]), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The key of a "key=value" line; null for comments, blank lines and lines without '='.
        /// </summary>
        private static string GetKey(string line)
        {
            string trimmed = line.Trim();
            int separator = trimmed.IndexOf('=');
            if (separator <= 0 || trimmed.StartsWith(";"))
            {
                return null;
            }
            return trimmed.Substring(0, separator).Trim();
        }
    }
}
