using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>The LanmeLia account, the drive sign-ins, the store check and the folder browser.</summary>
public partial class FileService
{
    /// <summary>The entitlement as last seen; null before the first answer.</summary>
    public FilesAccountInfo? Account => State.Account;

    /// <summary>Signs this Agent in to the LanmeLia account; the password only buys a device
    /// token. Returns the problem, or null.</summary>
    public async Task<string?> LoginAsync(string email, string password)
    {
        var r = await CloudAccount.LoginAsync(Config.CloudUrl, email.Trim(), password, _rt.Identity.NodeId, Config.Name, CancellationToken.None);
        if (!r.Ok || r.Token.Length == 0)
            return r.Message.Length > 0 ? r.Message : L.T("Sign-in failed.", "Đăng nhập không thành công.");
        Config.CloudTokenProtected = Secret.Protect(r.Token);
        Config.CloudEmail = r.Email.Length > 0 ? r.Email : email.Trim();
        _rt.SaveConfig();
        lock (_gate) { State.Account = r.Info; State.AccountAt = DateTime.Now; }
        SaveState();
        AppLog.Ok(L.F("Signed in to the LanmeLia account as {0}", "Đã đăng nhập tài khoản LanmeLia: {0}", Config.CloudEmail), "files");
        // Sets already configured take their seat at once.
        if (Config.FileSets.Count + Config.FileSubscriptions.Count > 0) await RefreshAccountAsync(discover: true);
        return null;
    }

    /// <summary>Asks the account again (discover = also take a seat). Null when it cannot be
    /// reached; a refused token signs this Agent out.</summary>
    public async Task<FilesAccountInfo?> RefreshAccountAsync(bool discover = false)
    {
        if (!Config.CloudSignedIn) return null;
        var info = await CloudAccount.InfoAsync(Config.CloudUrl, CloudToken, discover, CancellationToken.None);
        if (info is null) return null;
        if (!info.Ok)
        {
            Config.CloudTokenProtected = "";
            _rt.SaveConfig();
            AppLog.Warn(L.F("The LanmeLia account signed this Agent out: {0}", "Tài khoản LanmeLia đã đăng xuất Agent này: {0}", info.Message), "files");
        }
        lock (_gate) { State.Account = info; State.AccountAt = DateTime.Now; }
        SaveState();
        _rt.Notify();
        return info;
    }

    public async Task LogoutAsync()
    {
        if (Config.CloudSignedIn) await CloudAccount.LogoutAsync(Config.CloudUrl, CloudToken, CancellationToken.None);
        var who = Config.CloudEmail;
        Config.CloudTokenProtected = "";
        Config.CloudEmail = "";
        _rt.SaveConfig();
        lock (_gate) { State.Account = null; State.AccountAt = null; }
        SaveState();
        AppLog.Info(L.F("Signed out of the LanmeLia account {0}", "Đã đăng xuất tài khoản LanmeLia {0}", who), "files");
    }

    /// <summary>A Google Drive or OneDrive device sign-in in progress; Dispose stops the waiting.</summary>
    public sealed class CloudLogin : IDisposable
    {
        internal readonly CancellationTokenSource Cts = new();
        public StoreKind Kind { get; init; }
        public bool Waiting { get; internal set; }
        public bool Done { get; internal set; }
        public string? Error { get; internal set; }
        public string VerifyUrl { get; init; } = "";
        public string UserCode { get; init; } = "";
        /// <summary>UTC.</summary>
        public DateTime ExpiresAt { get; init; }
        /// <summary>Secret.Protect of the refresh token, once signed in.</summary>
        public string SecretProtected { get; internal set; } = "";
        public string Account { get; internal set; } = "";
        public void Dispose() { try { Cts.Cancel(); } catch (ObjectDisposedException) { } }
    }

    /// <summary>Starts the device sign-in: the code is shown at once; onChanged is called when the
    /// person has answered (Done or Error), not after Dispose.</summary>
    public async Task<CloudLogin> StartCloudLoginAsync(StoreKind kind, Func<Task> onChanged)
    {
        var code = await DeviceFlow.StartAsync(kind, CancellationToken.None);
        var login = new CloudLogin { Kind = kind, VerifyUrl = code.VerifyUrl, UserCode = code.UserCode, ExpiresAt = code.ExpiresAt.ToUniversalTime(), Waiting = true };
        _ = Task.Run(async () =>
        {
            var ct = login.Cts.Token;
            try
            {
                var tokens = await DeviceFlow.WaitAsync(kind, code, ct);
                var refresh = tokens.Refresh;
                var session = new OAuthSession(kind, refresh, fresh => refresh = fresh);
                CloudTarget t = kind == StoreKind.GoogleDrive ? new GoogleDriveTarget(session, "") : new OneDriveTarget(session, "");
                login.Account = await t.AccountAsync(ct);
                login.SecretProtected = Secret.Protect(refresh);
                login.Done = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { login.Waiting = false; return; }
            catch (Exception e) { login.Error = e.Message; }
            login.Waiting = false;
            try { await onChanged(); } catch { }
        });
        return login;
    }

    /// <summary>Can this destination be used? Null when it can, else what is wrong.</summary>
    public async Task<string?> TestStoreAsync(StoreConfig s, CancellationToken ct = default)
    {
        try
        {
            if (s.Kind == StoreKind.Folder && s.Path.Trim().Length == 0) return L.T("Choose a folder.", "Hãy chọn thư mục.");
            if (s.IsCloudDrive && s.SecretProtected.Length == 0) return L.T("Sign in first.", "Hãy đăng nhập trước.");
            if (s.IsPlain) { await Target(s).CheckAsync(ct); return null; }
            if (s.Kind == StoreKind.Cloud && !Config.CloudSignedIn) return L.T("Sign in to your LanmeLia account first.", "Hãy đăng nhập tài khoản LanmeLia trước.");
            if (s.Kind == StoreKind.S3 && (s.Endpoint.Trim().Length == 0 || s.Bucket.Trim().Length == 0))
                return L.T("Fill in the endpoint and the bucket.", "Hãy điền endpoint và bucket.");
            await foreach (var _ in Store(s).ListAsync("setlist/", ct)) break;
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException) { return e.Message; }
    }

    /// <summary>One row of the folder browser.</summary>
    public sealed record FolderEntry(string Name, string Path);
    /// <summary>One folder level; Path "" is the drive list (its Parent is null).</summary>
    public sealed record FolderListing(string Path, string? Parent, List<FolderEntry> Folders, string? Error);

    public static FolderListing BrowseFolders(string path)
    {
        if (path.Trim().Length == 0)
        {
            var drives = OperatingSystem.IsWindows()
                ? DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new FolderEntry(d.Name.TrimEnd('\\'), d.RootDirectory.FullName)).ToList()
                : [new FolderEntry("/", "/")];
            return new FolderListing("", null, drives, null);
        }
        string full;
        try { full = System.IO.Path.GetFullPath(path.Trim()); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new FolderListing(path, "", [], e.Message);
        }
        var dir = new DirectoryInfo(full);
        var parent = dir.Parent?.FullName ?? "";
        if (!dir.Exists) return new FolderListing(full, parent, [], L.F("Folder not found: {0}", "Không thấy thư mục: {0}", full));
        try
        {
            var subs = dir.EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0 && !d.Name.StartsWith('.'))
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new FolderEntry(d.Name, d.FullName)).ToList();
            return new FolderListing(full, parent, subs, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new FolderListing(full, parent, [], L.F("Cannot open {0}: {1}", "Không mở được {0}: {1}", full, e.Message));
        }
    }
}
