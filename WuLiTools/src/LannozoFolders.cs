/*
 * Holds one shared instance that gives the path of the all-users Lannozo/Wulima data folder.
 */
using System;
using System.IO;

namespace WuLiTools
{
    public sealed class LannozoFolders
    {
        private LannozoFolders() { }

        public static LannozoFolders Instance { get; } = new LannozoFolders();

        /// <summary>
        /// The common application data folder plus Lannozo/Wulima, created when missing.
        /// </summary>
        public string AllUsersLannozoAppApplicationData
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannozo", "Wulima");
                // CreateDirectory leaves an existing folder as it is, so every read of the
                // property can call it again.
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
