using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GarraNor
{
    /// <summary>
    /// File, path and stream helpers shared by the engines and the window.
    /// </summary>
    public static class ZalneRioUtility
    {
        static readonly char[] IllegalFileNameChars = "\\/:*?\"<>|".ToCharArray().Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>
        /// Joins the account's storage path with a store key such as "/docs/a.txt" or "docs\a.txt";
        /// unlike Path.Combine, a leading separator does not discard the root.
        /// </summary>
        public static string Combine(string root, string relative)
        {
            return Path.Combine(root, relative.Replace('\\', '/').TrimStart('/'));
        }

        public static void CopyStream(Stream source, Stream target)
        {
            byte[] buffer = new byte[8192];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                target.Write(buffer, 0, count);
        }

        public static void CreateLocalFolder(string path, bool hidden)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            if (hidden)
                new DirectoryInfo(path).Attributes |= FileAttributes.Hidden;
        }

        /// <summary>
        /// Deletes the folder with its hidden sidecars; a file in use surfaces as IOException.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, true);
        }

        /// <summary>
        /// True for a file or folder marked Hidden. Mono keeps no Hidden attribute on Unix (it
        /// reports only dot-names as hidden), so there the sidecars (.meta) and upload copies (.tmp)
        /// that the engines mark hidden are recognised by their extension.
        /// </summary>
        public static bool IsHidden(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.Hidden) == FileAttributes.Hidden)
                return true;
            string extension = Path.GetExtension(path);
            return Environment.OSVersion.Platform == PlatformID.Unix
                && (string.Equals(extension, ".meta", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".tmp", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Drops the characters Windows does not allow in a file name.
        /// </summary>
        public static string RemoveIllegalChar(string name)
        {
            return new string(name.Where(c => !IllegalFileNameChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// 0 for null.
        /// </summary>
        public static int CountChar(string s, char c)
        {
            return s == null ? 0 : s.Count(each => each == c);
        }

        public static byte[] GetByte(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// The rest of the stream's content.
        /// </summary>
        public static byte[] GetByte(Stream stream)
        {
            MemoryStream bytes = new MemoryStream();
            CopyStream(stream, bytes);
            return bytes.ToArray();
        }

        public static Stream GetStream(byte[] bytes)
        {
            return new MemoryStream(bytes);
        }

        public static string GetStringFromBytes(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The text (an FTP password kept on the sign-on service) encrypted for every device of the
        /// user to read back with Decrypt.
        /// </summary>
        public static string Encrypt(string plain)
        {
            using (Aes aes = AccountCipher())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string Decrypt(string encrypted)
        {
            using (Aes aes = AccountCipher())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] bytes = Convert.FromBase64String(encrypted);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static Aes AccountCipher()
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes("ZalneRio cloud accounts", Encoding.UTF8.GetBytes("ZalneRio"), 1000))
            {
                aes.Key = key.GetBytes(32);
                aes.IV = key.GetBytes(16);
            }
            return aes;
        }

        public static bool IsInteger(string s)
        {
            int value;
            return int.TryParse(s, out value);
        }

        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Whether the name holds a character Windows does not allow in a file name.
        /// </summary>
        public static bool ContainInvalidChar(string name)
        {
            return name.IndexOfAny(IllegalFileNameChars) >= 0;
        }

        /// <summary>
        /// Whether Windows would refuse the name for a folder: a trailing dot or space, or a
        /// device name such as CON or LPT1.
        /// </summary>
        public static bool FolderContainsAnyInvalidCharacter(string name)
        {
            string device = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
            return name.EndsWith(".") || name.EndsWith(" ")
                || new[] { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" }.Contains(device);
        }

        /// <summary>
        /// The path itself when no folder is there yet, else the first free "name (n)" beside it.
        /// </summary>
        public static string GetUniqueFolderPath(string path)
        {
            string unique = path;
            for (int n = 1; Directory.Exists(unique); n++)
                unique = path + " (" + n + ")";
            return unique;
        }

        /// <summary>
        /// Adds the Explorer command that sends files and folders to this account:
        /// "ZalneRio.exe &lt;provider&gt; &lt;account&gt; &lt;paths&gt;", the form MainWindow.ParseArguments reads.
        /// </summary>
        public static void RegisterAccount(StorageProvider provider)
        {
            string program = System.Reflection.Assembly.GetEntryAssembly().Location;
            foreach (string kind in new[] { "*", "Directory" })
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ExplorerCommandKey(kind, provider)))
                {
                    key.SetValue("", "Send to " + provider.DisplayName + " (" + provider.AccountName + ")");
                    using (Microsoft.Win32.RegistryKey command = key.CreateSubKey("command"))
                        command.SetValue("", "\"" + program + "\" " + provider.Name + " " + provider.AccountName + " %1?");
                }
            }
        }

        public static void UnRegisterAccount(StorageProvider provider)
        {
            foreach (string kind in new[] { "*", "Directory" })
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ExplorerCommandKey(kind, provider), false);
        }

        private static string ExplorerCommandKey(string kind, StorageProvider provider)
        {
            return @"Software\Classes\" + kind + @"\shell\ZalneRio." + provider.Name + "." + provider.AccountName;
        }

        /// <summary>
        /// The MIME type of a file, by its extension, as the document services take it.
        /// </summary>
        public static string GetMimeType(string fileName)
        {
            return System.Web.MimeMapping.GetMimeMapping(fileName);
        }

        /// <summary>
        /// The path itself when nothing is there yet, else the first free "name (n).ext" beside it.
        /// </summary>
        public static string GetUniqueFileName(string path)
        {
            string unique = path;
            for (int n = 1; File.Exists(unique); n++)
                unique = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (" + n + ")" + Path.GetExtension(path));
            return unique;
        }

        /// <summary>
        /// The MD5 hash of the text as 32 lower-case hex digits, e.g. the password sent to the
        /// user-management service.
        /// </summary>
        public static string GETMD5String(string plain)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(plain)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Identifies this machine to the user-management service.
        /// </summary>
        public static string UniqueMachineId
        {
            get { return GETMD5String(Environment.MachineName); }
        }
    }
}
