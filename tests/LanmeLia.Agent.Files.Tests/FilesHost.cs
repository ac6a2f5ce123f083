extern alias stubs;
using System.Diagnostics;
using System.Net.Http.Json;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Core.Security;
using Microsoft.AspNetCore.Builder;
using stubs::LanmeLia.Stubs;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Files.Tests;

/// <summary>
/// The stand-ins (account and file store, device sign-in, Drive, Graph) on a free loopback port,
/// then one Agent started the way Program joins it, with its account server and oauth.json pointed
/// at them. moto_server (S3) starts on first use. DataPaths is process-wide, so the collection
/// shares this one Agent; a second PC's Agent runs in turn with it (<see cref="Switch"/>).
/// </summary>
public sealed class FilesHost : IDisposable
{
    public const string Email = "user@example.com", Password = "pw-for-tests";
    public static readonly HttpClient Http = new();
    public string Data { get; } = Directory.CreateTempSubdirectory("lanmelia-files-").FullName;
    public int InboundPort { get; } = AgentHost.FreePort();
    public string Stubs { get; }
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public AgentRuntime Rt { get; private set; } = null!;
    public FileService Files { get; private set; } = null!;
    /// <summary>The Center's keys, as a paired Center holds them.</summary>
    public NodeIdentity Center { get; }
    private readonly WebApplication _stubs;
    private Process? _moto;
    private string? _s3;

    public FilesHost()
    {
        _stubs = StubServer.Build(["--port", "0", "--data", Path.Combine(Data, "stubs"), "--account", Email + ":" + Password]);
        _stubs.StartAsync().GetAwaiter().GetResult();
        Stubs = _stubs.Urls.First().TrimEnd('/');
        var oauth = Path.Combine(Data, "oauth.json");
        File.WriteAllText(oauth, System.Text.Json.JsonSerializer.Serialize(new
        {
            googleClientId = "test-google", googleClientSecret = "test-secret", microsoftClientId = "test-microsoft",
            googleAuthBase = Stubs + "/google/oauth", googleApiBase = Stubs + "/google",
            microsoftAuthBase = Stubs + "/microsoft/oauth", graphBase = Stubs + "/microsoft/v1.0",
        }));
        Environment.SetEnvironmentVariable("LANMELIA_OAUTH", oauth);
        OAuthApps.Reload();

        Switch(Data, InboundPort);
        Center = NodeIdentity.LoadOrCreate(Path.Combine(Data, "center.identity.json"));
    }

    /// <summary>
    /// Stops the Agent running now and starts the one whose data folder is data: this PC's
    /// (<see cref="Data"/>) or another's, which gets its first config here. Only one runs at a time.
    /// </summary>
    public void Switch(string data, int inboundPort = 0)
    {
        Factory?.Dispose();
        Factory = AgentHost.Start(data, File.Exists(Path.Combine(data, "agent", "agent.config.json")) ? null
            : $"{{\"uiPort\":{AgentHost.FreePort()},\"inboundPort\":{(inboundPort > 0 ? inboundPort : AgentHost.FreePort())},\"allowInbound\":true,\"language\":\"en\",\"cloudUrl\":\"{Stubs}/lanmelia\"}}");
        Rt = Factory.Services.GetRequiredService<AgentRuntime>();
        Files = Factory.Services.GetRequiredService<FileService>();
    }

    public string Dir(string name)
    {
        var d = Path.Combine(Data, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A source folder with a file at the top and one below.</summary>
    public string Source()
    {
        var d = Dir("src");
        File.WriteAllText(Path.Combine(d, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(d, "docs"));
        File.WriteAllText(Path.Combine(d, "docs", "b.txt"), "bravo");
        return d;
    }

    /// <summary>The test's own call that makes the account paid (or unpaid again).</summary>
    public async Task EntitleAsync(bool on)
    {
        using var r = await Http.PostAsJsonAsync(Stubs + "/lanmelia/stub/entitle", new { entitled = on });
        r.EnsureSuccessStatusCode();
    }

    /// <summary>Signed in to a paid account: what encrypted sets need.</summary>
    public async Task PaidAccountAsync()
    {
        await EntitleAsync(true);
        if (!Rt.Config.CloudSignedIn) Assert.Null(await Files.LoginAsync(Email, Password));
        Assert.True((await Files.RefreshAccountAsync(discover: true))!.Entitled);
    }

    /// <summary>Adds one set and waits for its first run to end.</summary>
    public async Task<FileSetConfig> AddAndRunAsync(string name, string source, StoreConfig store, string? password = null)
    {
        var set = new FileSetConfig { Name = name, SourcePath = source, Store = store };
        Assert.Null(await Files.AddSetsAsync([set], password));
        await AgentHost.Until(() => Files.Job(set.Id).LastRunAt is not null && !Files.IsRunning(set.Id), 60, "first run of " + name);
        Assert.True(Files.Job(set.Id).LastOk, Files.Job(set.Id).LastMessage);
        return set;
    }

    /// <summary>Runs a set or followed set again and waits for that run to end.</summary>
    public async Task RunAgainAsync(string id)
    {
        var before = Files.Job(id).LastRunAt;
        Files.RunNow(id);
        await AgentHost.Until(() => Files.Job(id).LastRunAt != before && !Files.IsRunning(id), 60, "run of " + id);
    }

    /// <summary>The device sign-in as a person does it: the code shown, typed on the page, allowed.</summary>
    public async Task<FileService.CloudLogin> SignInAsync(StoreKind kind)
    {
        var changed = new TaskCompletionSource();
        var login = await Files.StartCloudLoginAsync(kind, () => { changed.TrySetResult(); return Task.CompletedTask; });
        Assert.True(login.Waiting);
        using var page = await Http.PostAsync(login.VerifyUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = login.UserCode, ["action"] = "allow",
        }));
        page.EnsureSuccessStatusCode();
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(login.Done, login.Error);
        return login;
    }

    /// <summary>moto_server with the flask_cors stand-in from stubs/, and a new bucket on it.</summary>
    public async Task<StoreConfig> BucketAsync()
    {
        if (_s3 is null)
        {
            var port = AgentHost.FreePort();
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "flask_cors.py"))) root = root.Parent!;
            var start = new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["PYTHONPATH"] = Path.Combine(root.FullName, "stubs");
            _moto = Process.Start(start)!;
            _moto.OutputDataReceived += (_, _) => { };
            _moto.ErrorDataReceived += (_, _) => { };
            _moto.BeginOutputReadLine();
            _moto.BeginErrorReadLine();
            _s3 = $"http://127.0.0.1:{port}";
            for (var i = 0; ; i++)
            {
                try { using var _ = await Http.GetAsync(_s3 + "/"); break; }
                catch (HttpRequestException) when (i < 100 && !_moto.HasExited) { await Task.Delay(200); }
            }
        }
        var bucket = "files-" + Guid.NewGuid().ToString("N")[..12];
        // The code never makes buckets; the owner does, in us-east-1 (moto signs nothing).
        using (var r = await Http.PutAsync($"{_s3}/{bucket}", null)) r.EnsureSuccessStatusCode();
        return new StoreConfig
        {
            Kind = StoreKind.S3, Endpoint = _s3, Region = "us-east-1", Bucket = bucket, AccessKey = "test",
            SecretProtected = Core.Services.Secret.Protect("test-secret"), Prefix = "pc1",
        };
    }

    public void Dispose()
    {
        Factory.Dispose();
        _stubs.StopAsync().GetAwaiter().GetResult();
        if (_moto is { HasExited: false }) _moto.Kill();
        try { Directory.Delete(Data, true); } catch { }
    }
}

[CollectionDefinition("files")]
public class FilesCollection : ICollectionFixture<FilesHost> { }
