/*
 * Gathers stored encrypted diagnostic snapshots into one export file, and checks signed installer
 * release metadata. Export reads each named snapshot, keeps its complete lines, and keeps the last
 * unterminated line only if it parses as a version-1 record with key, nonce and data. A valid
 * device code adds a marker record at the front. Read verifies an RSA SHA-256 signature over the
 * decoded payload, then checks its fields. Verify later checks a downloaded stream against the
 * signed size and hash.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel;

public static class EncryptedLogExport
{
    public static string Export(DataStore store, string directory, string? activeTunLogs = null)
        => Export(store, directory, activeTunLogs, null);

    internal static string Export(DataStore store, string directory, string? activeTunLogs, string? deviceCode)
    {
        // Snapshots are read in this order: previous, current, then tun. Missing files are
        // skipped.
        StringBuilder content = ReadSnapshots(store, new[] { "diagnostics.previous.enc", "diagnostics.enc", "tun-diagnostics.enc" });
        if (!string.IsNullOrWhiteSpace(activeTunLogs)) AppendSnapshot(content, activeTunLogs);
        // This throws when nothing was collected, including when every file is missing or holds
        // only a rejected tail.
        if (content.Length == 0) throw new ClientFailure("暂无日志", false, false);
        // Only exactly four lowercase hex digits pass, and \z also rejects a trailing newline. Any
        // other code silently leaves out the marker.
        if (deviceCode != null && Regex.IsMatch(deviceCode, "\\A[0-9a-f]{4}\\z"))
        {
            content.Insert(0, EncryptedLog.EncryptEntry("log-export", JsonConvert.SerializeObject(new { device = deviceCode })));
        }
        // The name combines a timestamp with the first 8 hex characters of a GUID. CreateNew
        // throws rather than overwrite an existing file.
        string path = Path.Combine(directory, "Quarirel-Logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".enc");
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(stream, Validation.Utf8))
        {
            writer.Write(content.ToString());
        }

        return path;
    }

    internal static StringBuilder ReadSnapshots(DataStore store, params string[] names)
    {
        StringBuilder content = new StringBuilder();
        foreach (string name in names)
        {
            try
            {
                // The sharing flags allow reading while another handle still writes to, renames or
                // deletes the file.
                using (FileStream stream = new FileStream(store.PathFor(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Validation.Utf8))
                    AppendSnapshot(content, reader.ReadToEnd());
            }
            catch (FileNotFoundException)
            {
            }
        }
        return content;
    }

    private static void AppendSnapshot(StringBuilder content, string snapshot)
    {
        // For "a\nb\n{...}", the text "a\nb\n" is copied verbatim and "{...}" is checked. With no
        // newline, index is -1 and the whole snapshot is treated as the tail.
        int index = snapshot.LastIndexOf('\n');
        if (index >= 0) content.Append(snapshot, 0, index + 1);
        string record = snapshot.Substring(index + 1).Trim();
        if (record.Length == 0) return;
        try
        {
            JObject item = JObject.Parse(record);
            // A partly written tail fails to parse or lacks fields, and is dropped. AppendLine
            // makes the next snapshot start on its own line.
            if ((int?)item["v"] == 1 && item["key"] != null && item["nonce"] != null && item["data"] != null) content.AppendLine(record);
        }
        catch (JsonException)
        {
        }
    }
}

internal sealed class InstallerRelease
{
    internal const int MetadataLimit = 16 * 1024;
    private const long PackageLimit = 256L * 1024L * 1024L;
    internal string Version { get; private set; }
    internal Uri Url { get; private set; }
    internal long Size { get; private set; }
    internal string Hash { get; private set; }
    internal string Envelope { get; private set; }
    internal bool Portable { get; private set; }

    internal static InstallerRelease? Read(JObject? envelope, string os, string architecture, string? publicKey = null, bool portable = false)
    {
        try
        {
            // Any architecture other than x86_64 yields no release.
            if (envelope == null || architecture != "x86_64") return null;
            string canonicalText = envelope.ToString(Formatting.None);
            // The limit counts UTF-8 bytes of the compact text, which is also kept as Envelope.
            if (Validation.Utf8.GetByteCount(canonicalText) > MetadataLimit) return null;
            // A missing field makes Convert throw ArgumentNullException, which the
            // ArgumentException filter turns into null.
            byte[] payload = Convert.FromBase64String((string?)envelope["payload"]!);
            byte[] signature = Convert.FromBase64String((string?)envelope["signature"]!);
            using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(new System.Security.Cryptography.CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey ?? Validation.Utf8.GetString(DataStore.Resource("update-release-public-key.xml")));
                // The signature covers the decoded payload bytes, not the envelope text.
                if (!rsa.VerifyData(payload, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signature)) return null;
            }

            JObject item = Validation.Json(payload);
            string? version = (string?)item["version"];
            string? digest = (string?)item["sha256"];
            long? size = (long?)item["size"];
            // Any failed check returns null. The size must be a JSON integer from 1 to 256 MiB,
            // the version looks like "1.2.3", and os must be at least minimum_os.
            if ((int?)item["schema"] != 1 || (string?)item["product"] != (portable ? "Quarirel.Windows.Portable" : "Quarirel.Windows.Setup") || (string?)item["architecture"] != architecture ||
                !Regex.IsMatch(version ?? "", "\\A[0-9]{1,5}(\\.[0-9]{1,5}){2}\\z") || !Regex.IsMatch(digest ?? "", "\\A[0-9a-fA-F]{64}\\z") ||
                item["size"]?.Type != JTokenType.Integer || size == null || size <= 0 || size > PackageLimit || VersionCheck.Compare(os, (string?)item["minimum_os"]) < 0) return null;
            return new InstallerRelease { Version = version!, Hash = digest!, Size = size.Value, Envelope = canonicalText, Url = Validation.Url((string?)item["url"], true, false), Portable = portable };
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is System.Security.Cryptography.CryptographicException || ex is JsonException || ex is OverflowException) { return null; }
    }

    internal void Verify(Stream package)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            // The hex digest has its dashes removed and is compared ignoring case. ComputeHash
            // reads from the stream's current position.
            if (package.Length != Size || !string.Equals(BitConverter.ToString(sha.ComputeHash(package)).Replace("-", ""), Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Installer size or SHA-256 does not match the signed release.");
        }
    }
}
