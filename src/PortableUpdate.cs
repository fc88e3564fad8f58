using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Quarirel
{
    /// <summary>
    /// Replaces a portable copy's files with those of a verified Portable.zip (its files relative
    /// to the client's folder, Quarirel.exe at the top). Files the package does not contain, such
    /// as a data folder, are left alone.
    /// </summary>
    internal static class PortableUpdate
    {
        internal const string IncomingName = ".update-incoming";
        /// <summary>
        /// Holds the replaced files; kept after a successful update until the next one.
        /// </summary>
        internal const string BackupName = ".update-backup";

        /// <summary>
        /// The previous files are back in place; the caller can start the old client again.
        /// </summary>
        internal sealed class RestoredException : Exception
        {
            internal RestoredException(Exception cause) : base("Portable update failed; the previous version was restored.", cause) { }
        }

        /// <summary>
        /// Unpacks beside the target, checks that the new executable carries the signed version,
        /// swaps the files one by one into place (each replaced file moved to the backup first),
        /// then calls restart. Any failure, a failing restart included, puts the previous files
        /// back and throws RestoredException; if even that fails the IOException names the backup.
        /// </summary>
        internal static void Apply(Stream package, string target, string version, Action restart)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(target));
            var incoming = Path.Combine(folder, IncomingName);
            var backup = Path.Combine(folder, BackupName);
            var applied = new List<KeyValuePair<string, bool>>();
            try
            {
                Remove(incoming); Remove(backup);
                Extract(package, incoming);
                var executable = Path.Combine(incoming, Path.GetFileName(target));
                if (!File.Exists(executable) || VersionCheck.Compare(InstalledUpdate.FileVersion(executable), version) != 0)
                    throw new InvalidDataException("The portable package does not carry version " + version + ".");
                foreach (var file in Directory.GetFiles(incoming, "*", SearchOption.AllDirectories))
                {
                    var name = file.Substring(incoming.Length + 1);
                    var destination = Path.Combine(folder, name);
                    var existed = File.Exists(destination);
                    if (existed) Move(destination, Path.Combine(backup, name));
                    // Recorded before the new file moves in, so a rollback also restores a file
                    // whose replacement never arrived.
                    applied.Add(new KeyValuePair<string, bool>(name, existed));
                    Move(file, destination);
                }
                restart();
            }
            catch (Exception failure)
            {
                try
                {
                    for (int i = applied.Count - 1; i >= 0; i--)
                    {
                        var destination = Path.Combine(folder, applied[i].Key);
                        if (File.Exists(destination)) File.Delete(destination);
                        if (applied[i].Value) File.Move(Path.Combine(backup, applied[i].Key), destination);
                    }
                }
                catch (Exception rollback) when (rollback is IOException || rollback is UnauthorizedAccessException)
                {
                    throw new IOException("Portable update failed and the previous files could not all be restored; they remain in " + backup, failure);
                }
                Remove(incoming, false);
                throw new RestoredException(failure);
            }
            Remove(incoming, false);
        }

        static void Extract(Stream package, string incoming)
        {
            if (package.CanSeek) package.Position = 0;
            using (var zip = new ZipArchive(package, ZipArchiveMode.Read, true))
                foreach (var entry in zip.Entries)
                {
                    var path = Path.GetFullPath(Path.Combine(incoming, entry.FullName.Replace('\\', '/')));
                    // An entry must stay inside the folder: no absolute or ".." names.
                    if (!path.StartsWith(incoming + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe entry in the portable package.");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length > 0) entry.ExtractToFile(path);
                }
        }

        static void Move(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to);
        }

        /// <summary>
        /// Leftovers of an earlier run must go before a new one starts; afterwards a folder that
        /// cannot be removed is only left behind.
        /// </summary>
        static void Remove(string folder, bool required = true)
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (Exception e) when (!required && (e is IOException || e is UnauthorizedAccessException)) { }
        }
    }
}
