/*
 * Reads the licence file's main section into a case-insensitive map of key to whole number, and
 * carries such a map in an event argument.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using WuLiTools;

namespace NormeVex.LicenceFile
{
    /// <summary>
    /// The main section of the decrypted licence file, "Wulima", with its keys and values.
    /// </summary>
    public class IniFileMainSection
    {
        private IniFileMainSection(IReadOnlyDictionary<string, int> values)
        {
            Values = values;
        }

        public IReadOnlyDictionary<string, int> Values { get; }

        /// <exception cref="InvalidOperationException">The file has no main section.</exception>
        public static IniFileMainSection CreateFromIniFile(IniFile iniFile)
        {
            StringCollection keys = IniFile.GetSectionKeys(iniFile.INI_Datei, ClientBouncer.INI_SECTION_WULIMA);
            // GetSectionKeys gives null for a missing file or section, while an empty section
            // gives an empty map.
            if (keys == null)
            {
                throw new InvalidOperationException($"The licence file has no section '{ClientBouncer.INI_SECTION_WULIMA}'.");
            }

            var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in keys)
            {
                // ReadVal re-reads the file for each key and gives 0 for a value that is not a
                // number; a key listed twice keeps its first line's value, because ReadVal stops
                // at the first match.
                values[key] = iniFile.ReadVal(ClientBouncer.INI_SECTION_WULIMA, key);
            }
            return new IniFileMainSection(values);
        }
    }

    public class IniFileMainSectionChangedEventArgs : EventArgs
    {
        public IniFileMainSectionChangedEventArgs(IniFileMainSection iniFileMainSection)
        {
            IniFileMainSection = iniFileMainSection;
        }

        public IniFileMainSection IniFileMainSection { get; }
    }
}
