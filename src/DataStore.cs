/*
 * Keeps the application's files in one folder and writes each file through a temporary copy that
 * then replaces the target or becomes it. On Windows the folder's access list is narrowed to the
 * current user and LocalSystem. Secrets are serialized to JSON and sealed with DPAPI for the
 * current user. A separate revocation marker hides any stored session until SaveSession clears it.
 * Reads, writes and deletes on one instance share a single lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Newtonsoft.Json;

namespace Quarirel
{
    public sealed class DataStore
    {
        public string Root { get; private set; }
        private readonly object gate = new object();
        public DataStore(string root)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
            // Mono implements neither WindowsIdentity.User nor SetAccessControl; there the folder
            // keeps the permissions of the user's home.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var security = new DirectorySecurity();
            // Turns off inheritance and drops inherited rules, so only the two rules added below
            // apply; both propagate to child folders and files.
            security.SetAccessRuleProtection(true, false);
            var inherited = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
                FileSystemRights.FullControl, inherited, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, inherited, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(Root, security);
        }

        public string PathFor(string name) { return Path.Combine(Root, name); }

        public static byte[] Resource(string suffix)
        {
            var assembly = typeof(DataStore).Assembly;
            // Single throws unless exactly one embedded resource name ends with the suffix.
            var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(suffix));
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public void Write(string name, byte[] bytes)
        {
            lock (gate)
            {
                var final = PathFor(name);
                var temp = final + ".tmp";
                // The bytes go first to a sibling .tmp file, so a failed write leaves the existing
                // target intact.
                File.WriteAllBytes(temp, bytes);
                // Low words 32, 33 and 1175 are the Win32 sharing-violation, lock-violation and
                // unable-to-remove-replaced errors. Up to five tries are made, with sleeps of 40,
                // 80, 120 and 160 ms between them, and any other error, or the fifth failure,
                // propagates.
                if (File.Exists(final))
                    // Win32 sharing, lock and replace violations can be transient.
                    for (var attempt = 0; ; attempt++)
                        try { File.Replace(temp, final, null); return; }
                        catch (IOException ex) when (attempt < 4 &&
                            ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33 ||
                             (ex.HResult & 0xFFFF) == 1175) && File.Exists(temp) &&
                            File.Exists(final)) { Thread.Sleep(40 * (attempt + 1)); }
                else File.Move(temp, final);
            }
        }
        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        public byte[] Read(string name) { lock (gate) return File.Exists(PathFor(name)) ? File.ReadAllBytes(PathFor(name)) : null; }
        public void Delete(string name) { lock (gate) { if (File.Exists(PathFor(name))) File.Delete(PathFor(name)); } }

        public void SaveSecret<T>(string name, T value)
        {
            var plain = Validation.Utf8.GetBytes(JsonConvert.SerializeObject(value));
            try { Write(name, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Any failure to unprotect or deserialize, such as data sealed under another Windows user,
        /// returns null just like a missing file, and the plaintext buffer is wiped either way.
        /// </summary>
        public T LoadSecret<T>(string name) where T : class
        {
            var encrypted = Read(name);
            if (encrypted == null) return null;
            byte[] plain = null;
            try
            {
                plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<T>(Validation.Utf8.GetString(plain));
            }
            catch { return null; }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }

        // The revocation marker written by Revoke is independent of session
        // DPAPI and takes precedence over any stored session.
        public Session LoadSession() { return Read("account.revoked") != null ? null : LoadSecret<Session>("account.bin"); }
        /// <summary>
        /// The session is written before the marker is deleted, so if saving fails, an earlier
        /// revocation still hides the old session.
        /// </summary>
        public void SaveSession(Session session)
        {
            SaveSecret("account.bin", session);
            Delete("account.revoked");
        }
        /// <summary>
        /// Writes the marker first, so LoadSession returns null even if the deletions fail. Each
        /// step runs whatever happened before it, and only the last failure is attached to the
        /// thrown exception.
        /// </summary>
        public void Revoke()
        {
            Exception lastFailure = null;
            try { Write("account.revoked", new byte[] { 1 }); } catch (Exception ex) { lastFailure = ex; }
            try { Delete("account.bin"); } catch (Exception ex) { lastFailure = ex; }
            try { Delete("nodes.bin"); } catch (Exception ex) { lastFailure = ex; }
            if (lastFailure != null)
                throw new IOException("账户本地撤销操作未完整完成", lastFailure);
        }
    }
}
