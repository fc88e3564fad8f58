using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel;

public enum LoginAccountType { Unknown, Owner, SubAccount }

/// <summary>
/// A signed-in account, saved as a secret by DataStore. Only the raw login reply is stored;
/// everything read from it is derived again after loading.
/// </summary>
public sealed class Session {
    private JObject login;
    private byte[] rawLogin;
    public string Email { get; set; }
    public string Password { get; set; }
    public string Origin { get; set; }
    public byte[] RawLogin { get => rawLogin; set { rawLogin = value; login = null; } }
    public int LoginHttpStatus { get; set; }
    /// <summary>Set when the subscription answers that the plan has expired.</summary>
    public bool NoPlan { get; set; }

    /// <summary>An unreadable saved reply reads as empty, so lookups give null instead of throwing.</summary>
    [JsonIgnore]
    public JObject Login {
        get {
            if (login != null) return login;
            try { login = rawLogin == null ? new JObject() : Validation.Json(rawLogin); }
            catch (Exception) { login = new JObject(); }
            return login;
        }
    }
    [JsonIgnore] public string Money => (string)Login["money"];
    [JsonIgnore] public LoginAccountType AccountType => ClassifyAccount(LoginHttpStatus, Login);
    [JsonIgnore] public bool IsSubAccount => AccountType == LoginAccountType.SubAccount;

    /// <summary>Only a successful reply says what the account is; anything else is Unknown.</summary>
    public static LoginAccountType ClassifyAccount(int status, JObject json) {
        if (status < 200 || status >= 300 || json?["account_type"]?.Type != JTokenType.String) return LoginAccountType.Unknown;
        switch ((string)json["account_type"]) {
            case "owner": return LoginAccountType.Owner;
            case "sub_account": return LoginAccountType.SubAccount;
            default: return LoginAccountType.Unknown;
        }
    }
}

/// <summary>A failure whose message is shown to the user (a key for L.T, or a server reason).</summary>
public class ClientFailure : Exception {
    public bool InvalidCredentials { get; }
    public bool RateLimited { get; }
    /// <summary>The panel rejected the saved account itself, so it must be forgotten.</summary>
    public bool RevokeSavedAccount { get; set; }
    /// <summary>The panel's device or account code (logged), null for other failures.</summary>
    public string DeviceCode { get; internal set; }

    public ClientFailure(string message, bool invalidCredentials = false, bool rateLimited = false) : base(message) {
        InvalidCredentials = invalidCredentials;
        RateLimited = rateLimited;
    }

    public static ClientFailure RateLimit() => new ClientFailure("请求过于频繁，请稍后重试", false, true);
}

/// <summary>The 403 codes the panel gives for device and account state.</summary>
public static class DeviceErrors {
    public static ClientFailure Parse(JObject json) {
        string code = json?["code"]?.Type == JTokenType.String ? (string)json["code"] : null;
        string message = code switch {
            "account_unavailable" => "账号不可用，请联系客服",
            "device_limit_exceeded" => "登录设备数量已达上限，请在官网移除旧设备后重试",
            "plan_device_quota_exceeded" => "套餐设备数量已满，请在官网管理设备或升级套餐",
            "employee_device_limit_exceeded" => "子账号设备数量已达上限，请联系主账号持有人",
            "employee_credential_unavailable" => "子账号已停用，请联系主账号持有人",
            "employee_device_mismatch" => "子账号已绑定其他设备，请联系主账号持有人",
            "device_not_allowed" => "此设备已被移出账号，请在官网管理设备",
            _ => null
        };
        return message == null ? null : new ClientFailure(message) { DeviceCode = code };
    }
}

/// <summary>DPAPI (current user) protection of the installation id, as Base64 text.</summary>
public static class DeviceCipher {
    public static string Encrypt(string value)
        => Convert.ToBase64String(ProtectedData.Protect(Validation.Utf8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    public static string Decrypt(string value)
        => Validation.Utf8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value ?? throw new FormatException("设备标识缺失")), null, DataProtectionScope.CurrentUser));
}

/// <summary>
/// The device report sent with every sign-in. The installation id belongs to this user on this
/// machine (LocalApplicationData, not the data root), so a new data folder or reinstall stays the
/// same device. It is protected once and the stored text is reported as is: the panel counts
/// devices by that exact string.
/// </summary>
public sealed class DeviceRegistration {
    private static readonly object Gate = new object();
    private readonly string path;

    public DeviceRegistration()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Quarirel", "installation.id")) { }

    internal DeviceRegistration(string path) { this.path = path; }

    // DPAPI may create its user key on first use, so the work stays off the caller's thread.
    public Task<JObject> Create() => Task.Run(() => new JObject { ["installation_id"] = Stored() });

    private string Stored() {
        lock (Gate) {
            if (File.Exists(path)) {
                string saved = File.ReadAllText(path).Trim();
                // A file this user cannot unprotect (another account, damaged) is replaced.
                try { if (Regex.IsMatch(DeviceCipher.Decrypt(saved), @"\A[0-9a-f]{32}\z")) return saved; }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException) { }
            }
            string created = DeviceCipher.Encrypt(Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", created);
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
            return created;
        }
    }
}
