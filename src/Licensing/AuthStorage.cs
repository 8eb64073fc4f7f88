/*
 * Keeps at most one AuthInfo as JSON encrypted with Windows DPAPI for the current user, in a fixed
 * file under the roaming application-data folder. Save overwrites that file, Load reads it back
 * and Clear deletes it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace FormulaTracerVSTO.Licensing
{
    public static class AuthStorage
    {
        internal static string FilePath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ExcelTraceX");
                return Path.Combine(dir, "auth.dat");
            }
        }

        public static void Save(AuthInfo info)
        {
            var dir = Path.GetDirectoryName(FilePath);
            Directory.CreateDirectory(dir);

            var json = JsonConvert.SerializeObject(info);
            var bytes = Encoding.UTF8.GetBytes(json);
            // CurrentUser scope means only the same Windows user can decrypt the file. No extra
            // entropy is given, so Unprotect must also pass null.
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);

            File.WriteAllBytes(FilePath, encrypted);
        }

        public static AuthInfo Load()
        {
            // A missing file yields null, meaning no stored activation. A file that cannot be
            // decrypted makes Unprotect throw instead.
            if (!File.Exists(FilePath))
                return null;

            var encrypted = File.ReadAllBytes(FilePath);
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);

            return JsonConvert.DeserializeObject<AuthInfo>(json);
        }

        public static void Clear()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
    }
}
