/*
 * Tests applying a portable update package to an install folder, both when the restart afterwards
 * succeeds and when it fails. The folder holds an old client, an old core and a settings file
 * absent from the package. On success the packaged files replace or join the old ones. On a failed
 * restart Apply throws RestoredException and the folder returns to its old state. Either way the
 * unpackaged file survives and the staging folder is gone.
 */
using System;
using System.IO;
using System.IO.Compression;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class PortableUpdateTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReplacesFilesAndRollsBackWhenTheRestartFails(bool restartFails)
        {
            var folder = Path.Combine(Path.GetTempPath(), "quarirel-portable-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "core"));
            var target = Path.Combine(folder, "Quarirel.exe");
            File.WriteAllText(target, "old client");
            File.WriteAllText(Path.Combine(folder, "core", "mihomo.exe"), "old core");
            File.WriteAllText(Path.Combine(folder, "settings.txt"), "kept");
            try
            {
                using (var package = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream stays usable once disposing the
                    // archive writes its central directory.
                    using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
                    {
                        // The new executable must carry the signed version; this client does.
                        zip.CreateEntryFromFile(typeof(Core).Assembly.Location, "Quarirel.exe");
                        using (var writer = new StreamWriter(zip.CreateEntry("core/mihomo.exe").Open())) writer.Write("new core");
                        using (var writer = new StreamWriter(zip.CreateEntry("added.txt").Open())) writer.Write("added");
                    }
                    // Throwing from the restart callback stands for the new client failing to
                    // start, which triggers the rollback.
                    Action restart = () => { if (restartFails) throw new IOException("cannot start"); };
                    if (restartFails)
                        Assert.Throws<PortableUpdate.RestoredException>(() => PortableUpdate.Apply(package, target, Product.Version, restart));
                    else
                        PortableUpdate.Apply(package, target, Product.Version, restart);
                }
                Assert.Equal(restartFails ? "old core" : "new core", File.ReadAllText(Path.Combine(folder, "core", "mihomo.exe")));
                Assert.Equal(restartFails, File.ReadAllText(target) == "old client");
                // added.txt exists only in the package, so a rollback must remove files the update
                // added, not just restore replaced ones.
                Assert.Equal(!restartFails, File.Exists(Path.Combine(folder, "added.txt")));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "settings.txt")));
                // The staging folder must be gone after both success and rollback.
                Assert.False(Directory.Exists(Path.Combine(folder, PortableUpdate.IncomingName)));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
