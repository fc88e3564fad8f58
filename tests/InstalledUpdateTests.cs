/*
 * Fetches release info from the release panel, then downloads the portable package after changing
 * the file the panel serves. InstalledUpdate.Download must keep only the exact signed bytes. The
 * original file is written back in finally, so a failing case leaves it as it was.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    [Collection("ReleasePanel")]
    public class InstalledUpdateTests
    {
        readonly ReleasePanelFixture panel;
        public InstalledUpdateTests(ReleasePanelFixture panel) { this.panel = panel; }

        /// <summary>
        /// Keeps only the last reported progress value; -1 means nothing was reported.
        /// </summary>
        sealed class Last : IProgress<int> { internal int Value = -1; public void Report(int value) { Value = value; } }

        /// <summary>
        /// The panel serves its package file as it is on disk, so changing it after the release was
        /// signed gives a download that no longer matches the signed size or SHA-256.
        /// </summary>
        [Theory]
        [InlineData(0, null)]
        [InlineData(1, typeof(IOException))]
        [InlineData(2, typeof(InvalidDataException))]
        public async Task DownloadKeepsOnlyTheSignedPackage(int change, Type refusal)
        {
            var release = (await VersionCheck.Fetch(new HttpTransport(), CancellationToken.None, panel.Newer + "/windows-client-info.json")).Portable;
            var original = File.ReadAllBytes(panel.NewerPackage);
            var destination = Path.Combine(Path.GetTempPath(), "quarirel-download-" + Guid.NewGuid().ToString("N"));
            try
            {
                // A clone, so the original stays available for restoring and comparing.
                var served = (byte[])original.Clone();
                // Case 1 appends one zero byte, which changes the size, and is expected to fail
                // with IOException.
                if (change == 1) Array.Resize(ref served, served.Length + 1);
                // Case 2 flips the lowest bit of the middle byte, which keeps the size but changes
                // the SHA-256, and is expected to fail with InvalidDataException.
                if (change == 2) served[served.Length / 2] ^= 1;
                File.WriteAllBytes(panel.NewerPackage, served);
                var progress = new Last();
                var download = InstalledUpdate.Download(release, destination, progress, CancellationToken.None);
                // Record.ExceptionAsync awaits the task and returns its exception, whose exact
                // type must match.
                if (refusal != null) { Assert.IsType(refusal, await Record.ExceptionAsync(() => download)); return; }
                await download;
                Assert.Equal(100, progress.Value);
                Assert.Equal(original, File.ReadAllBytes(destination));
            }
            finally { File.WriteAllBytes(panel.NewerPackage, original); File.Delete(destination); }
        }
    }
}
