using System;
using System.IO;

namespace IniFile
{
    /// <summary>
    /// Reads values from an INI file: [Section] headers and key=value lines; lines starting with ';' or '#' are comments.
    /// </summary>
    class ClassIniFile
    {
        private readonly string m_strPath;

        public ClassIniFile(string strPath)
        {
            m_strPath = strPath;
        }

        /// <summary>
        /// Returns the value of strKey in strSection, or strDefault when the file, the section or the key is missing.
        /// </summary>
        public string GetString(string strSection, string strKey, string strDefault)
        {
            if (!File.Exists(m_strPath))
            {
                return strDefault;
            }

            string strCurrentSection = "";
            foreach (var strRawLine in File.ReadAllLines(m_strPath))
            {
                var strLine = strRawLine.Trim();
                if (strLine.Length == 0 || strLine.StartsWith(";") || strLine.StartsWith("#"))
                {
                    continue;
                }

                if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                {
                    strCurrentSection = strLine.Substring(1, strLine.Length - 2).Trim();
                    continue;
                }

                int nPos = strLine.IndexOf('=');
                if (nPos > 0
                    && string.Equals(strCurrentSection, strSection, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(strLine.Substring(0, nPos).Trim(), strKey, StringComparison.OrdinalIgnoreCase))
                {
                    return strLine.Substring(nPos + 1).Trim();
                }
            }

            return strDefault;
        }
    }
}
