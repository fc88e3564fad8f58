/*
 * Downloads a signed client update into a fresh per-operation folder under the data root, then
 * hands it to a copy of this executable that runs as a separate worker process and applies it
 * after the client exits. StageAndExit verifies the download, copies the worker and its libraries
 * beside it, and starts it with the operation id, the parent's process id and start time, and the
 * target and data paths. The two processes coordinate through three named manual-reset events. The
 * worker sets ready after re-verifying the package, and the client sets install only inside its
 * shutdown callback, or sets cancel on failure. RunWorker then swaps a portable copy or runs the
 * setup program silently, and restarts the client with a cleanup flag so CleanupAfterRestart can
 * remove the stage folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quarirel
{
    internal static class InstalledUpdate
    {
        /// <summary>
        /// Uninstall entry under the current user's hive; IsInstalled reads its InstallLocation
        /// value to decide whether this client is installed or portable.
        /// </summary>
        private const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A11496E2-7C19-4625-9E9F-7FDB40DBB9F7}_is1";
        private const string InstallerName = "Setup.exe";
        private const string PortableName = "Portable.zip";
        private const string ManifestName = "release.json";
        private const string LogName = "install.log";
        private const string WorkerName = "Quarirel.Update.exe";
        /// <summary>
        /// Libraries the worker copy needs; StageAndExit copies each from beside the executable
        /// into the stage, and Cleanup deletes them by the same names.
        /// </summary>
        private static readonly string[] WorkerLibraries = new[] { "Newtonsoft.Json.dll", "BouncyCastle.Cryptography.dll" };
        /// <summary>
        /// Path of the running assembly: it is both the client being updated and, once copied, the
        /// worker binary, so RunWorker derives its stage folder from it.
        /// </summary>
        private static readonly string Executable = typeof(InstalledUpdate).Assembly.Location;

        /// <summary>
        /// Paths are compared as full paths, case-insensitively, so "c:\app\.\quarirel.exe" matches
        /// "C:\App\Quarirel.exe". A missing key or value yields false, but exceptions from
        /// GetFullPath reach the caller.
        /// </summary>
        internal static bool IsInstalled(string executable)
        {
            // Installed only when the 64-bit current-user uninstall entry names a rooted folder
            // whose Quarirel.exe is this exact path and exists; otherwise portable.
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = hive.OpenSubKey(Registration))
            {
                // A value stored as a non-string type becomes null here and is treated as not
                // installed.
                var location = key?.GetValue("InstallLocation") as string;
                return !string.IsNullOrWhiteSpace(location) &&
                       Path.IsPathRooted(location) &&
                       string.Equals(Path.GetFullPath(executable), Path.GetFullPath(Path.Combine(location, "Quarirel.exe")), StringComparison.OrdinalIgnoreCase) &&
                       File.Exists(executable);
            }
        }

        /// <summary>
        /// Returns the setup package for an installed client and the portable zip otherwise;
        /// registry or path errors while checking give null, so callers must handle a null release.
        /// </summary>
        internal static InstallerRelease SelectRelease(UpdateOffer offer)
        {
            try { return IsInstalled(Executable) ? offer.Installer : offer.Portable; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is ArgumentException || ex is NotSupportedException) { return null; }
        }

        /// <summary>
        /// Streams release.Url into destination and verifies the file before returning. It refuses
        /// a non-200 status, a declared length other than release.Size, or more bytes than
        /// release.Size. The destination must not already exist (CreateNew). The default handler
        /// disables proxies and redirects, and a supplied handler replaces it entirely.
        /// </summary>
        internal static async Task Download(
            InstallerRelease release,
            string destination,
            IProgress<int> progress,
            CancellationToken token,
            HttpMessageHandler handler = null)
        {
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var client = new HttpClient(handler ?? new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }))
            {
                // Caps the whole download at 15 minutes on top of the caller's token; either one
                // ends it.
                cancel.CancelAfter(TimeSpan.FromMinutes(15));
                // ResponseHeadersRead lets the status and length be checked before any of the body
                // is read.
                using (var response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                {
                    // A missing Content-Length is allowed; the per-chunk size check below still
                    // bounds the body.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        (response.Content.Headers.ContentLength.HasValue &&
                        response.Content.Headers.ContentLength.Value != release.Size))
                    {
                        throw new IOException("Unexpected installer response.");
                    }
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (cancel.Token.Register(source.Dispose))
                    using (var file = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 16, true))
                    {
                        var buffer = new byte[1 << 16];
                        var last = -1;
                        while (true)
                        {
                            cancel.Token.ThrowIfCancellationRequested();
                            var read = await source.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false);
                            if (read == 0) break;
                            // Checked before writing, so the file never grows past release.Size; a
                            // body shorter than Size is not rejected by this loop.
                            if (file.Length + read > release.Size) throw new IOException("Installer exceeded its signed size.");
                            await file.WriteAsync(buffer, 0, read, cancel.Token).ConfigureAwait(false);
                            // Example: with Size 200000 and 65536 bytes written, 6553600 / 200000
                            // gives 32. A value is reported only when it differs from the last
                            // one.
                            var percent = (int)(file.Length * 100 / release.Size);
                            if (percent != last) { progress?.Report(percent); last = percent; }
                        }
                        // Rewinds so Verify reads the written file from its first byte.
                        file.Position = 0;
                        // Verify before exposing a completed installer path.
                        release.Verify(file);
                        // A cancellation that arrived during verification still fails the call;
                        // the written file is left for the caller to remove.
                        cancel.Token.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for the running client. It refuses a release whose Portable flag disagrees
        /// with how this executable is installed, then updates this executable in place.
        /// </summary>
        internal static async Task StageAndExit(InstallerRelease release, string dataRoot, IProgress<int> progress, Func<Action, Task> quit, CancellationToken token, EncryptedLog log)
        {
            if (IsInstalled(Executable) == release.Portable) throw new InvalidOperationException("The update package does not match this client.");
            await StageAndExit(release, Executable, dataRoot, progress, quit, token, log, null);
        }

        /// <summary>
        /// Runs the whole handoff. Unless the worker was told to install, the stage folder and its
        /// files are removed on exit; once committed, the worker owns the stage. quit must run the
        /// given action during shutdown; if it returns without running it, the call throws.
        /// </summary>
        internal static async Task StageAndExit(InstallerRelease release, string target, string dataRoot, IProgress<int> progress, Func<Action, Task> quit, CancellationToken token, EncryptedLog log, HttpMessageHandler handler)
        {
            // The 32-hex-digit id names both the stage folder and the three events, so separate
            // operations never share either.
            var id = Guid.NewGuid().ToString("N");
            var stage = new DataStore(Path.Combine(dataRoot, "updates", id)).Root;
            var installer = Path.Combine(stage, release.Portable ? PortableName : InstallerName);
            var committed = false;
            try
            {
                log.Write("client-upgrade", "download-start version=" + release.Version);
                await Download(release, installer, progress, token, handler);
                log.Write("client-upgrade", "download-verified version=" + release.Version);
                // The signed envelope is saved so the worker can read and verify the release
                // itself rather than take it from arguments.
                File.WriteAllText(Path.Combine(stage, ManifestName), release.Envelope, Validation.Utf8);
                var worker = Path.Combine(stage, WorkerName);
                // The worker is a copy of this executable, started below with --update-worker, so
                // it runs from the stage folder rather than from the target being replaced.
                File.Copy(Executable, worker);
                File.Copy(Executable + ".config", worker + ".config");
                foreach (var library in WorkerLibraries)
                    File.Copy(Path.Combine(Path.GetDirectoryName(Executable), library), Path.Combine(stage, library));
                // The events are created before the worker starts, because OpenSignal in the
                // worker throws if any of them does not exist yet.
                using (var parent = Process.GetCurrentProcess())
                using (var ready = CreateSignal(id, "ready"))
                using (var install = CreateSignal(id, "install"))
                using (var cancel = CreateSignal(id, "cancel"))
                {
                    token.ThrowIfCancellationRequested();
                    // Positions matter: RunWorker expects exactly seven arguments, with the id at
                    // 1, parent id at 2, start ticks at 3, target at 4, data root at 5 and culture
                    // at 6.
                    var args = "--update-worker " + id + " " + parent.Id + " " + parent.StartTime.ToUniversalTime().Ticks + " " + Quote(target) + " " + Quote(dataRoot) + " " + Quote(CultureInfo.CurrentUICulture.Name);
                    using (var process = Start(worker, args))
                    {
                        try
                        {
                            // Waits off the calling thread for up to 12 seconds while the worker
                            // verifies the package and sets ready.
                            var workerReady = await Task.Run(() => ready.WaitOne(TimeSpan.FromSeconds(12)));
                            token.ThrowIfCancellationRequested();
                            if (!workerReady || process.HasExited) throw new IOException("Upgrade worker did not become ready.");
                            // The delegate runs inside the client's shutdown. It sets install only
                            // if the worker is still alive, and committed records that the stage
                            // now belongs to the worker.
                            await quit(delegate
                            {
                                if (process.HasExited) throw new IOException("Upgrade worker exited before installation.");
                                install.Set();
                                committed = true;
                            });
                            // True cancellation tears the host down through the normal
                            // shutdown path. Failing to reach it is an error, never a
                            // successful expectation that the host will later exit.
                            if (!committed) throw new IOException("Client did not complete shutdown.");
                        }
                        finally
                        {
                            if (!committed)
                            {
                                // A waiting worker sees cancel and returns 2 before changing
                                // anything.
                                cancel.Set();
                                // The worker must not outlive a failed handoff and
                                // replace the package behind a retry or normal exit.
                                await Task.Run(() => process.WaitForExit(3000));
                            }
                        }
                    }
                }
            }
            finally { if (!committed) Cleanup(stage, true); }
        }

        /// <summary>
        /// Runs in the copied worker process and returns an exit code. It returns 2 for rejected
        /// input, an older release, or a cancelled handoff. It returns 1 when an exception escapes
        /// or a portable update was rolled back, and 0 on success.
        /// </summary>
        internal static int RunWorker(string[] args)
        {
            // done becomes true once install arrives; only after that are failures shown to the
            // user.
            var done = false;
            var portable = false;
            EncryptedLog log = null;
            var stage = Path.GetDirectoryName(Executable);
            var logFile = Path.Combine(stage, LogName);
            try
            {
                // Minimal surface: random operation, verified old process, and
                // the canonical path reconstructed from that update's data root.
                // This process never uses Uri-derived caches, temp names, or
                // paths from the server as origin/target/data/log inputs.
                Guid operation;
                if (args.Length != 7 || !Guid.TryParseExact(args[1], "N", out operation) ||
                    !string.Equals(stage, Path.GetFullPath(Path.Combine(args[5], "updates", args[1])), StringComparison.OrdinalIgnoreCase))
                    return 2;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(args[6]);
                var target = args[4];
                // Installed versus portable is decided again from the registry here, not taken
                // from the client.
                portable = !IsInstalled(target);
                log = new EncryptedLog(new DataStore(args[5]));
                var manifest = new FileInfo(Path.Combine(stage, ManifestName));
                // Strict input: never parse an unbounded manifest.
                if (manifest.Length > InstallerRelease.MetadataLimit) return 2;
                var release = InstallerRelease.Read(
                    Validation.Json(File.ReadAllBytes(manifest.FullName)),
                    Environment.OSVersion.Version.ToString(), "x86_64", null, portable);
                // A release that is not newer than the target's file version is refused, so an
                // older or repeated package changes nothing.
                if (release == null || VersionCheck.Compare(release.Version, FileVersion(target)) <= 0)
                    return 2;
                // The installer stream is opened with read-only sharing and held open through
                // installation, so other writers are kept out of the verified bytes until it is
                // used.
                using (var parent = Process.GetProcessById(int.Parse(args[2], CultureInfo.InvariantCulture)))
                using (var ready = OpenSignal(args[1], "ready"))
                using (var install = OpenSignal(args[1], "install"))
                using (var cancel = OpenSignal(args[1], "cancel"))
                using (var installer = new FileStream(Path.Combine(stage, portable ? PortableName : InstallerName), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The exact slot/process-start capability must match before
                    // the handle is used; StartTime prevents PID reuse abuse.
                    if (parent.StartTime.ToUniversalTime().Ticks != long.Parse(args[3], CultureInfo.InvariantCulture))
                        return 2;
                    var parentHandle = parent.Handle;
                    // Verify the immutable startup package before any parent
                    // can begin shutdown or cancellation work.
                    release.Verify(installer);
                    // ready is set only after verification succeeds, so the client never shuts
                    // down for a package the worker rejected.
                    ready.Set();
                    // Index 1 is install; cancel, at index 0, or two minutes without a signal ends
                    // the worker with 2.
                    if (WaitHandle.WaitAny(new WaitHandle[] { cancel, install }, TimeSpan.FromMinutes(2)) != 1)
                        return 2;
                    done = true;
                    // The signed package may only proceed after the client has
                    // physically finished shutting down and released the slot.
                    if (!parent.WaitForExit(30000)) throw new IOException("Previous client did not exit.");
                    // Re-checked after the parent exits: the install mode and version must be
                    // unchanged, or nothing is applied.
                    if (IsInstalled(target) == portable || VersionCheck.Compare(release.Version, FileVersion(target)) <= 0)
                        throw new IOException("Installation changed while waiting.");
                    // The restarted client receives the same data root and culture, plus this
                    // operation id for --update-cleanup.
                    var restart = "--data-root " + Quote(args[5]) + " --update-cleanup " + args[1] + " --language " + Quote(CultureInfo.CurrentUICulture.Name);
                    if (portable)
                    {
                        try
                        {
                            // Apply receives the verified stream and a callback that starts the
                            // new client. RestoredException means the old files were put back, so
                            // the old client is restarted and a warning is shown.
                            PortableUpdate.Apply(installer, target, release.Version, delegate
                            {
                                using (Start(target, restart)) { }
                            });
                            log.Write("client-upgrade", "portable-client-started version=" + release.Version);
                        }
                        catch (PortableUpdate.RestoredException failure)
                        {
                            log.Write("client-upgrade", "portable-rollback " + failure);
                            using (Start(target, restart)) { }
                            MessageBox.Show(L.T("升级失败，已恢复旧版本。"), L.T("客户端更新"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return 1;
                        }
                        return 0;
                    }
                    var dir = Path.GetDirectoryName(target);
                    // Any Chinese UI culture selects chinesesimp; every other culture gets
                    // english.
                    var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "chinesesimp" : "english";
                    // Localized setup is fixed and invokes no user data/template path.
                    var setup = "/SILENT /SUPPRESSMSGBOXES /NORESTART /RESTARTEXITCODE=8" +
                        " /SP- /LANG=" + lang + " /DIR=" + Quote(dir) + " /LOG=" + Quote(logFile);
                    log.Write("client-upgrade", "install-start version=" + release.Version);
                    // Setup runs from the held stream's path and is waited on; any nonzero exit,
                    // including restart code 8, counts as failure.
                    using (var process = Start(installer.Name, setup))
                    {
                        process.WaitForExit();
                        log.Write("client-upgrade", "installer-exit=" + process.ExitCode);
                        if (process.ExitCode != 0) throw new IOException("Setup exit code " + process.ExitCode);
                    }
                    // Success needs the target's file version to equal the signed version exactly,
                    // not merely be newer.
                    if (VersionCheck.Compare(FileVersion(target), release.Version) != 0)
                        throw new IOException("Installed version does not match the signed release.");
                    using (Start(target, restart)) { }
                    log.Write("client-upgrade", "new-client-started version=" + release.Version);
                }
                return 0;
            }
            catch (Exception ex)
            {
                if (log != null) log.Write("client-upgrade", "worker-failure " + ex);
                // Before done, the client is still running, so failures end quietly. After it, the
                // client has quit, so the user is told, with the setup log path for installed
                // clients.
                if (done)
                    MessageBox.Show(
                        L.T(portable ? "升级未完成，请重试或前往下载。" : "升级未完成，请检查安装日志或重新运行安装包。") +
                        Environment.NewLine + ex.Message + (portable ? "" : (Environment.NewLine + logFile)),
                        L.T("客户端更新"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        /// <summary>
        /// Called after restart; retries removal up to 20 times, 250 ms apart (about five seconds),
        /// while the worker may still be logging and holding its files.
        /// </summary>
        internal static async Task CleanupAfterRestart(string dataRoot, string id)
        {
            Guid value;
            // Restart arguments are necessary recovery state, but they are still
            // treated as hostile until the id parses as a GUID.
            if (!Guid.TryParseExact(id, "N", out value)) return;
            // Cleanup runs with removeLog false here, so the folder survives while install.log
            // exists.
            var stage = Path.Combine(dataRoot, "updates", id);
            for (var attempt = 0; attempt < 20 && !Cleanup(stage, false); attempt++)
                await Task.Delay(250).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes only the known file names, so any other file makes Directory.Delete fail and the
        /// method return false. Returns true when the folder is absent, is a reparse point, or has
        /// been emptied and removed.
        /// </summary>
        private static bool Cleanup(string stage, bool removeLog)
        {
            try
            {
                if (!Directory.Exists(stage)) return true;
                // A reparse point is neither followed nor deleted; it counts as done.
                if ((File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0) return true;
                foreach (var name in new[] { WorkerName, WorkerName + ".config", InstallerName, PortableName, ManifestName })
                    File.Delete(Path.Combine(stage, name));
                foreach (var library in WorkerLibraries) File.Delete(Path.Combine(stage, library));
                if (removeLog) File.Delete(Path.Combine(stage, LogName));
                if (!File.Exists(Path.Combine(stage, LogName))) Directory.Delete(stage);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static EventWaitHandle CreateSignal(string id, string name) { return new EventWaitHandle(false, EventResetMode.ManualReset, SignalName(id, name)); }
        private static EventWaitHandle OpenSignal(string id, string name) { return EventWaitHandle.OpenExisting(SignalName(id, name)); }
        /// <summary>
        /// The Local\ prefix scopes the events to the current session, so client and worker must
        /// share a session.
        /// </summary>
        private static string SignalName(string id, string name) { return @"Local\Quarirel.Update." + id + "." + name; }
        /// <summary>
        /// Doubles trailing backslashes so the closing quote stays unescaped: C:\App\ gives
        /// "C:\App\\".
        /// </summary>
        private static string Quote(string value)
        {
            var trimmed = value.TrimEnd('\\');
            return "\"" + value + new string('\\', value.Length - trimmed.Length) + "\"";
        }
        private static Process Start(string file, string args)
        {
            // No shell is used, and the process starts in its own file's folder.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) };
            return Process.Start(info) ?? throw new IOException("Could not start " + Path.GetFileName(file));
        }
        internal static string FileVersion(string file)
        {
            var info = FileVersionInfo.GetVersionInfo(file);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart).ToString();
        }
    }
}
