/*
 * Keeps one RSA device identity per Windows user in a DPAPI-protected JSON file under local
 * application data, and also finds identities that other plugins on the machine have already
 * saved. AcquireCore holds a per-user, per-session mutex while it either loads the stored file or
 * writes a preferred or newly generated identity, so plugins in one session end up sharing one
 * record. ReadCadIdentity and ReadRhinoIdentity decrypt the other plugins' session records, each
 * with its own entropy string. LoginCandidates merges all three sources without duplicates.
 * Validate runs on every identity that is loaded or written.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using File = System.IO.File;

namespace CadShared
{
    [System.Reflection.Obfuscation(Feature = "-rename", Exclude = false, ApplyToMembers = true)]
    internal sealed class DeviceIdentity
    {
        public string DeviceId { get; set; }
        public string DevicePrivateKey { get; set; }
        public string DevicePublicKey { get; set; }
    }

    internal static class SharedDeviceIdentity
    {
        /// <summary>
        /// Last directory that RememberCadDirectory wrote successfully in this process; a repeated
        /// call with the same path, ignoring case, skips the disk write.
        /// </summary>
        private static string rememberedCadDirectory;
        /// <summary>
        /// Extra entropy passed to every Protect and Unprotect of this class's own files, so a blob
        /// protected for the same user with other entropy fails to decrypt here.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CAD助手:shared-device-identity:v1");

        private static string DirectoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadSharedIdentity");
            }
        }

        /// <summary>
        /// Reads the shared identity without taking the mutex and without creating anything. It
        /// returns null when the file is absent and throws InvalidDataException when the file is
        /// over 32768 bytes. Decryption, JSON and Validate failures propagate, and the decrypted
        /// bytes are zeroed in finally whether or not parsing succeeds.
        /// </summary>
        internal static DeviceIdentity TryRead()
        {
            string path = Path.Combine(DirectoryPath, "device-v1.dat");
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            if (info.Length > 32768) throw new InvalidDataException("设备信息无效。");
            byte[] protectedBytes = File.ReadAllBytes(path);
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                string json = Encoding.UTF8.GetString(bytes);
                var value = Json().Deserialize<DeviceIdentity>(json);
                Validate(value);
                return value;
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Returns the stored identity, or stores preferred (or a fresh identity) when none exists.
        /// It throws if a stored identity differs from a non-null preferred one, as judged by Same.
        /// </summary>
        internal static DeviceIdentity Acquire(DeviceIdentity preferred = null)
        {
            return AcquireCore(preferred, true);
        }

        /// <summary>
        /// Like Acquire, but a stored identity wins over preferred without any comparison, so
        /// callers get whatever is already on disk.
        /// </summary>
        internal static DeviceIdentity Resolve(DeviceIdentity preferred = null)
        {
            return AcquireCore(preferred, false);
        }

        /// <summary>
        /// The whole check-then-create runs under the mutex. An existing file is decrypted,
        /// validated and returned; only when it is absent is preferred, or a newly generated
        /// identity, validated, encrypted and written. preferred is validated first, so a bad one
        /// fails before any lock or file access.
        /// </summary>
        private static DeviceIdentity AcquireCore(DeviceIdentity preferred, bool requireMatch)
        {
            if (preferred != null) Validate(preferred);
            string directory = DirectoryPath;
            string path = Path.Combine(directory, "device-v1.dat");
            // The mutex is per user through the SID (the user name where no SID exists) and per
            // session through the Local prefix. It serializes the check-then-create among plugins
            // in the same session.
            string mutexName = "Local\\CadSharedIdentity-" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Security.Principal.WindowsIdentity.GetCurrent().User.Value : Environment.UserName);
            using (var mutex = new System.Threading.Mutex(false, mutexName))
            {
                bool locked = false;
                try
                {
                    // An abandoned mutex means the previous holder ended without releasing it;
                    // ownership still passes to this thread, so it counts as locked. A 10-second
                    // timeout throws instead of going on without the lock.
                    try { locked = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (System.Threading.AbandonedMutexException) { locked = true; }
                    if (!locked) throw new InvalidOperationException("设备信息暂时繁忙，请重试。");

                    if (File.Exists(path))
                    {
                        var info = new FileInfo(path);
                        if (info.Length > 32768) throw new InvalidDataException("设备信息无效。");
                        byte[] protectedBytes = File.ReadAllBytes(path);
                        byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                        DeviceIdentity identity;
                        try
                        {
                            string json = Encoding.UTF8.GetString(bytes);
                            identity = Json().Deserialize<DeviceIdentity>(json);
                        }
                        finally
                        {
                            Array.Clear(bytes, 0, bytes.Length);
                        }
                        Validate(identity);
                        // Only Acquire can reach this throw; the stored file is left untouched
                        // either way.
                        if (requireMatch && preferred != null && !Same(preferred, identity))
                            throw new InvalidOperationException("两个插件的设备身份不一致，请联系作者处理；原会话未改动。");
                        return identity;
                    }

                    DeviceIdentity value = preferred;
                    if (value == null)
                    {
                        // 2048 bits matches the minimum that Validate accepts. PersistKeyInCsp =
                        // false keeps the generated key out of the machine's key containers, so
                        // the exported blobs are what carry it.
                        using (var key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                        {
                            value = new DeviceIdentity
                            {
                                DeviceId = Guid.NewGuid().ToString("N"),
                                DevicePrivateKey = Convert.ToBase64String(key.ExportCspBlob(true)),
                                DevicePublicKey = Convert.ToBase64String(key.ExportCspBlob(false)),
                            };
                        }
                    }
                    Validate(value);
                    Directory.CreateDirectory(directory);
                    // These plaintext JSON bytes are zeroed in finally even if protection or
                    // writing fails.
                    byte[] plain = Encoding.UTF8.GetBytes(Json().Serialize(value));
                    // The random suffix keeps concurrent temp names distinct, and CreateNew below
                    // fails rather than overwrite an existing file.
                    string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
                    try
                    {
                        byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            output.Write(encrypted, 0, encrypted.Length);
                            // Flush(true) pushes the data to disk before the move, so the final
                            // file name only appears with complete content.
                            output.Flush(true);
                        }
                        File.Move(temp, path);
                    }
                    finally
                    {
                        Array.Clear(plain, 0, plain.Length);
                        // If protection, writing or File.Move failed, the leftover temp file is
                        // removed; after a successful move it no longer exists.
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                    return value;
                }
                finally
                {
                    // locked guards the release, because releasing a mutex this thread does not
                    // own throws.
                    if (locked) mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Equality by DeviceId and public key only; the private keys are not compared, and null on
        /// either side gives false.
        /// </summary>
        internal static bool Same(DeviceIdentity left, DeviceIdentity right)
        {
            return left != null && right != null &&
                left.DeviceId == right.DeviceId && left.DevicePublicKey == right.DevicePublicKey;
        }

        /// <summary>
        /// Finds the identity in the CAD plugin's session record. Candidate directories come in
        /// this order: a fixed folder under local application data, the remembered directory,
        /// config folders found through the registry, then a fixed fallback path, with
        /// case-insensitive duplicates dropped. The newer session file name is searched in every
        /// directory before the older one. The first file found decides the result: an endpoint
        /// mismatch throws and a record without keys gives null. Returns null when no file exists.
        /// </summary>
        internal static DeviceIdentity ReadCadIdentity(string endpoint)
        {
            var directories = new System.Collections.Generic.List<string>();
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TextNumberingPlugin", "config"));
            string remembered = Path.Combine(DirectoryPath, "cad-location-v1.dat");
            if (File.Exists(remembered))
            {
                // An oversized or unrooted remembered location throws InvalidDataException rather
                // than being skipped.
                if (new FileInfo(remembered).Length > 32768) throw new InvalidDataException("CAD 位置记录无效。");
                byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(remembered), Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    string directory = Encoding.UTF8.GetString(bytes);
                    if (!Path.IsPathRooted(directory)) throw new InvalidDataException("CAD 位置记录无效。");
                    AddDirectory(directories, directory);
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            AddRegisteredCadDirectories(directories);
            AddDirectory(directories, @"D:\CAD助手\config");
            string[] files = { "cjjm_cloud_v2.session", "cjjm_cloud.session" };
            foreach (string file in files)
                foreach (string directory in directories)
                {
                    string path = Path.Combine(directory, file);
                    if (!File.Exists(path)) continue;
                    var sessionRecord = ReadProtectedRecord(path, "CAD助手:CJJM:cloud-session:v1");
                    object recordEndpoint;
                    // Trailing slashes are trimmed on both sides and the rest is compared
                    // ordinally, so an endpoint ending in '/' matches the same text without it. A
                    // missing or non-string Endpoint value compares as empty and throws.
                    if (!sessionRecord.TryGetValue("Endpoint", out recordEndpoint) ||
                        !string.Equals(((recordEndpoint as string) ?? "").TrimEnd('/'), endpoint.TrimEnd('/'), StringComparison.Ordinal))
                        throw new InvalidDataException("已有 CAD 会话的服务地址不匹配；原会话未改动。");
                    return RecordIdentity(sessionRecord);
                }
            return null;
        }

        /// <summary>
        /// Best effort: stores the directory, protected with Entropy, through a temp file and uses
        /// File.Replace when a record already exists. IO, access and security errors are swallowed
        /// and leave rememberedCadDirectory unchanged, so a later call with the same path tries
        /// again.
        /// </summary>
        internal static void RememberCadDirectory(string directory)
        {
            if (string.Equals(rememberedCadDirectory, directory, StringComparison.OrdinalIgnoreCase)) return;
            string file = Path.Combine(DirectoryPath, "cad-location-v1.dat");
            string temp = file + ".tmp." + Guid.NewGuid().ToString("N");
            byte[] path = Encoding.UTF8.GetBytes(directory);
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                File.WriteAllBytes(temp, ProtectedData.Protect(path, Entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
                rememberedCadDirectory = directory;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
            }
            finally
            {
                Array.Clear(path, 0, path.Length);
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Reads the other plugin's member record from its fixed config folder. Returns null when
        /// the file is absent or the record holds neither key.
        /// </summary>
        internal static DeviceIdentity ReadRhinoIdentity()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PathSection3D", "config");
            string path = Path.Combine(dir, "member-v1.dat");
            if (!File.Exists(path)) return null;
            return RecordIdentity(ReadProtectedRecord(path, "LPSW:member-session:v1"));
        }

        /// <summary>
        /// Collects identities from this class's own file, the CAD session and the member record,
        /// in that order. It skips nulls, anything Same as current, and repeats of an earlier
        /// entry. All three sources are read before filtering, so an exception from any of them
        /// propagates and no list is returned.
        /// </summary>
        internal static DeviceIdentity[] LoginCandidates(string endpoint, DeviceIdentity current)
        {
            var values = new System.Collections.Generic.List<DeviceIdentity>();
            DeviceIdentity[] sources = { TryRead(), ReadCadIdentity(endpoint), ReadRhinoIdentity() };
            foreach (DeviceIdentity source in sources)
            {
                if (source == null || Same(source, current)) continue;
                bool duplicate = false;
                foreach (DeviceIdentity value in values)
                    if (Same(source, value)) { duplicate = true; break; }
                if (!duplicate) values.Add(source);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Decrypts a record with the caller's entropy string and parses it as a string-keyed
        /// dictionary. Both the file size and the JSON length are capped at 65536, and an oversized
        /// file or a null parse throws. The decrypted bytes are zeroed afterwards.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> ReadProtectedRecord(string path, string entropy)
        {
            var info = new FileInfo(path);
            if (info.Length > 65536) throw new InvalidDataException("已有设备记录无效；原文件未改动。");
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(entropy),
                DataProtectionScope.CurrentUser);
            try
            {
                var record = new PathSection.RuntimeJsonSerializer { MaxJsonLength = 65536, RecursionLimit = 8 }
                    .Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
                return record ?? throw new InvalidDataException("已有设备记录无效；原文件未改动。");
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Maps the three record fields to a DeviceIdentity. When both key fields are missing or
        /// empty the record counts as having no identity and null is returned. Otherwise Validate
        /// runs, so a single missing key or an empty id throws.
        /// </summary>
        private static DeviceIdentity RecordIdentity(System.Collections.Generic.Dictionary<string, object> record)
        {
            object deviceId, privateKey, publicKey;
            record.TryGetValue("DeviceId", out deviceId);
            record.TryGetValue("DevicePrivateKey", out privateKey);
            record.TryGetValue("DevicePublicKey", out publicKey);
            if (string.IsNullOrEmpty(privateKey as string) && string.IsNullOrEmpty(publicKey as string)) return null;
            var value = new DeviceIdentity { DeviceId = deviceId as string, DevicePrivateKey = privateKey as string, DevicePublicKey = publicKey as string };
            Validate(value);
            return value;
        }

        /// <summary>
        /// Linear, case-insensitive membership check that keeps the first-seen order.
        /// </summary>
        private static void AddDirectory(System.Collections.Generic.List<string> directories, string directory)
        {
            foreach (string item in directories)
                if (string.Equals(item, directory, StringComparison.OrdinalIgnoreCase)) return;
            directories.Add(directory);
        }

        /// <summary>
        /// Scans the current-user and local-machine hives, each in the 64-bit and 32-bit views, for
        /// product and version subkeys that register the plugin's application key. Its LOADER value
        /// is trimmed, unquoted and environment-expanded. When the result is rooted and names the
        /// plugin's dll, the config folder beside it is added; for example a LOADER of
        /// "C:\Tools\CAD助手.dll" adds C:\Tools\config.
        /// </summary>
        private static void AddRegisteredCadDirectories(System.Collections.Generic.List<string> directories)
        {
            var hives = new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine };
            var views = new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 };
            foreach (var hive in hives)
                foreach (var view in views)
                {
                    // Errors are caught per hive and view pair, so a denied or malformed key skips
                    // only the rest of that pair and the other three pairs are still scanned.
                    try
                    {
                        using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                        using (var autodesk = root.OpenSubKey(@"Software\Autodesk\AutoCAD"))
                        {
                            if (autodesk == null) continue;
                            foreach (string product in autodesk.GetSubKeyNames())
                            {
                                using (var productKey = autodesk.OpenSubKey(product))
                                {
                                    if (productKey == null) continue;
                                    foreach (string version in productKey.GetSubKeyNames())
                                    {
                                        using (var app = productKey.OpenSubKey(version + @"\Applications\CadAssistant.ByFenreVio"))
                                        {
                                            string loader = app?.GetValue("LOADER") as string;
                                            if (string.IsNullOrWhiteSpace(loader)) continue;
                                            loader = Environment.ExpandEnvironmentVariables(loader.Trim().Trim('"'));
                                            if (Path.IsPathRooted(loader) && string.Equals(Path.GetFileName(loader), "CAD助手.dll", StringComparison.OrdinalIgnoreCase))
                                                AddDirectory(directories, Path.Combine(Path.GetDirectoryName(loader), "config"));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentException) { }
                }
        }

        /// <summary>
        /// Throws InvalidDataException unless DeviceId is non-blank and at most 128 characters,
        /// both key strings are present, and the private blob imports as a full key pair of at
        /// least 2048 bits whose exported public blob, in Base64, equals DevicePublicKey exactly. A
        /// 1024-bit key, a public-only blob or a public key from another pair all fail. Invalid
        /// Base64 throws FormatException from the decode.
        /// </summary>
        internal static void Validate(DeviceIdentity identity)
        {
            if (identity == null ||
                string.IsNullOrWhiteSpace(identity.DeviceId) ||
                identity.DeviceId.Length > 128 ||
                string.IsNullOrEmpty(identity.DevicePrivateKey) ||
                string.IsNullOrEmpty(identity.DevicePublicKey))
            {
                throw new InvalidDataException("设备信息无效。");
            }
            using (var key = new RSACryptoServiceProvider())
            {
                key.PersistKeyInCsp = false;
                key.ImportCspBlob(Convert.FromBase64String(identity.DevicePrivateKey));
                if (key.KeySize < 2048 || key.PublicOnly ||
                    Convert.ToBase64String(key.ExportCspBlob(false)) != identity.DevicePublicKey)
                {
                    throw new InvalidDataException("设备密钥无效。");
                }
            }
        }

        /// <summary>
        /// Builds a fresh serializer on each call, limited to 32768 characters of JSON and a
        /// nesting depth of 8 for this class's own file.
        /// </summary>
        private static PathSection.RuntimeJsonSerializer Json()
        {
            return new PathSection.RuntimeJsonSerializer { MaxJsonLength = 32768, RecursionLimit = 8 };
        }
    }
}
