using App.Text;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Data
{
    /// <summary>
    /// Wraps the Win32 private profile API for one file; every read and write goes straight to the
    /// file, and nothing is cached.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Reads return at most this many characters, so longer values, key lists or section lists
        /// come back cut short.
        /// </summary>
        private const int BufferSize = 2048;

        private readonly string _filePath;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string? section, string? key, string? value, string filePath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string? section, string? key, string defaultValue, StringBuilder returnValue, int bufferSize, string filePath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string? section, string? key, string defaultValue, byte[] returnValue, int bufferSize, string filePath);
        public string FilePath => _filePath;
        public bool Exists => File.Exists(FilePath);

        public IniFile(string filePath)
        {
            this._filePath = filePath;
        }


        public string ReadValue(string section, string key)
        {
            StringBuilder buffer = new StringBuilder(BufferSize);
            // Text17 is the default, so a missing key and a key that holds that same text read the
            // same.
            GetPrivateProfileString(section, key, StringTable.Text17(), buffer, BufferSize, this.FilePath);
            return buffer.ToString();
        }
        /// <summary>
        /// 获取指定分区下的所有键的列表
        /// </summary>
        public List<string> GetKeys(string section)
        {
            byte[] buffer = new byte[BufferSize * sizeof(char)];
            // A null key makes the API list every key name in the section, each ending in a null
            // character, with one more null at the end.
            GetPrivateProfileString(section, null, StringTable.Text17(), buffer, BufferSize, this.FilePath);
            return SplitNullSeparated(buffer);
        }

        /// <summary>
        /// 获取所有的分区名称
        /// </summary>
        public List<string> GetSections()
        {
            byte[] buffer = new byte[BufferSize * sizeof(char)];
            // Null section and key list the section names in the same null-separated layout.
            GetPrivateProfileString(null, null, StringTable.Text17(), buffer, BufferSize, this.FilePath);
            return SplitNullSeparated(buffer);
        }

        /// <summary>
        /// Decodes as UTF-16 because the Unicode entry point writes UTF-16. Stops at the first
        /// empty item, so the closing double null and the unused zero bytes of the buffer end the
        /// list.
        /// </summary>
        private static List<string> SplitNullSeparated(byte[] buffer)
        {
            List<string> result = new List<string>();
            string text = Encoding.Unicode.GetString(buffer);

            int start = 0;
            int end;
            while ((end = text.IndexOf('\0', start)) != -1)
            {
                if (end - start == 0)
                    break;
                string item = text.Substring(start, end - start);
                result.Add(item);
                start = end + 1;
            }
            return result;
        }

        public bool ReadBool(string section, string key, bool defaultValue)
        {
            string value = ReadValue(section, key).Trim().ToLower();
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            // After lowercasing, any non-empty text other than these three reads as false, not as
            // the default.
            return value == StringTable.Text118 || value == StringTable.Text119 || value == StringTable.Text120;
        }

        public int ReadInt(string section, string key, int defaultValue)
        {
            string value = ReadValue(section, key).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            // Unparsable text falls back to the default, the same as a missing key.
            if (int.TryParse(value, out int result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// A null value removes the key, and a null key removes the whole section; DeleteSection
        /// and DeleteKey rely on this.
        /// </summary>
        public void WriteValue(string? section, string? key, object? value)
        {
            WritePrivateProfileString(section, key, value?.ToString(), FilePath);
        }

        public void DeleteSection(string section)
        {
            WriteValue(section, null, null);
        }

        public void DeleteKey(string key, string section)
        {
            WriteValue(section, key, null);
        }

        public bool IsKeyEmpty(string key, string section)
        {
            // Also true when the key exists but holds the default text.
            return ReadValue(section, key) == StringTable.Text17();
        }

        public static string GetBaseDirectory()
        {
            string? processPath = Environment.GetCommandLineArgs()[0];
            // A process path ending in Text121 is skipped. The entry assembly's location comes
            // next, and that can be empty in single-file builds, so AppContext.BaseDirectory is
            // the last fallback.
            if (!string.IsNullOrEmpty(processPath) && !processPath.EndsWith(StringTable.Text121, StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(processPath);
            string? entryLocation = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(entryLocation))
                return Path.GetDirectoryName(entryLocation);
            return AppContext.BaseDirectory;
        }
    }
}
