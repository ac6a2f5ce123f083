/*
 * Starts the agent. It sets up the data folders and logging, then loads the runtime and its saved
 * config. A --reset-pin argument clears the PIN and exits before any host is built. Otherwise it
 * sets up Kestrel and registers the runtime and background services as singletons, adds PIN
 * sign-in, the API and the Razor UI, and runs as a Windows or systemd service.
 */
using Microsoft.AspNetCore.Components.Endpoints;
using LanmeLia.Agent.Api;
using LanmeLia.Agent.Components;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;
using LanmeLia.Core.Security;

// This call comes first because AppLog.Configure below already resolves its log folder through
// DataPaths.Dir.
DataPaths.Init("agent");
AppLog.Configure(DataPaths.Dir("logs"));
var rt = new AgentRuntime();
rt.ApplyNetLimits();

// The reset only empties PinHash and saves it. The early return means no port is opened.
if (args.Contains("--reset-pin"))
{
    rt.Config.PinHash = "";
    rt.SaveConfig();
    AppLog.Warn(L.T("The sign-in PIN was reset from the command line", "PIN đăng nhập đã được đặt lại từ dòng lệnh"), "auth");
    Console.WriteLine("PIN cleared. Open the Agent on this machine to set a new one.");
    return;
}

L.Set(rt.Config.Language);

// This mirrors the startup AllowInbound value, so the runtime flag matches whether the inbound
// port is really bound below.
rt.InboundListening = rt.Config.AllowInbound;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Host.UseWindowsService(o => o.ServiceName = "LanmeLia Agent");
builder.Host.UseSystemd(); // run as a systemd service on Linux (no-op on Windows)
builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
// Kestrel: localhost for the local UI always; the inbound port only when accepting the Center; request limits.
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(System.Net.IPAddress.Loopback, rt.Config.UiPort);
    // Bindings are fixed when the host is built, so a later change to AllowInbound takes effect
    // only after a restart.
    if (rt.Config.AllowInbound) k.ListenAnyIP(rt.Config.InboundPort);
    // 4 * 1024 * 1024 = 4,194,304 bytes per request body.
    k.Limits.MaxRequestBodySize = 4 * 1024 * 1024;
    k.Limits.MaxConcurrentConnections = 500;
    k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
});

builder.Services.AddSingleton(rt);
builder.Services.AddSingleton<PairingService>();
builder.Services.AddHostedService<Scheduler>();
builder.Services.AddHostedService<CenterLinkService>();
builder.Services.AddSingleton<FileService>();
// Resolving the registered singleton means the hosted instance is the same FileService injected
// elsewhere, not a second copy.
builder.Services.AddHostedService(sp => sp.GetRequiredService<FileService>());
builder.Services.AddSingleton<UsageService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<UsageService>());
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseApiPort(() => rt.Config.InboundPort, 64); // Center inbound can never reach the loopback UI
app.UseStaticFiles();
UiAuth.Use(app, new UiAuthOptions
{
    AppName = "LanmeLia Agent",
    MachineName = () => rt.Config.Name,
    GetHash = () => rt.Config.PinHash,
    SetHash = h => { rt.Config.PinHash = h; rt.SaveConfig(); },
    UiPort = () => rt.Config.UiPort,
    LoopbackOnly = () => true,
    Footer = () => L.T("Forgot the PIN? Run reset-pin-agent.cmd as administrator on this machine.",
                       "Quên PIN? Chạy reset-pin-agent.cmd bằng quyền quản trị trên máy này.")
});
app.UseAntiforgery();

AgentApi.Map(app);
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Services.GetRequiredService<FileService>();   // start the file-backup scheduler
AppLog.Info(L.F("Agent UI: http://localhost:{0}", "Giao diện Agent: http://localhost:{0}", rt.Config.UiPort) +
            (rt.Config.AllowInbound ? L.F(" · accepting the Center on port {0}", " · nhận Center ở cổng {0}", rt.Config.InboundPort) : ""), "agent");
app.Run();
