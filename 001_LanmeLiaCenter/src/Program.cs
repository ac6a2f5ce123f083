using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Endpoints;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LanmeLia.Center.Api;
using LanmeLia.Center.Components;
using LanmeLia.Center.Services;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using System;
using System.Linq;
using System.Net;

namespace LanmeLia.Center;

internal class Program
{
    static void Main(string[] args)
    {
        // Init runs first because the log folder on the next line is resolved through
        // DataPaths.Dir.
        DataPaths.Init("center");
        AppLog.Configure(DataPaths.Dir("logs"));

        var rt = new CenterRuntime();
        rt.ApplyNetLimits();
        // Kestrel binds below from the same setting and only once, so a later change to
        // UiAllowNetwork takes effect only after a restart.
        rt.ListeningOnNetwork = rt.Config.UiAllowNetwork;

        // Đặt lại mã PIN bằng dòng lệnh.
        if (args.Contains("--reset-pin"))
        {
            // An empty PinHash means no PIN is set. This branch returns before the web host is
            // built, so nothing is served.
            rt.Config.PinHash = "";
            rt.SaveConfig();
            AppLog.Warn(L.T("The sign-in PIN was reset from the command line", "PIN đăng nhập đã được đặt lại từ dòng lệnh"), "auth");
            Console.WriteLine("PIN cleared. Open the Center on this machine to set a new one.");
            return;
        }

        // Nhập bộ khôi phục để đưa máy này trở thành Center này.
        if (args.Length >= 2 && args[0] == "--import-kit")
        {
            // This branch returns before the general L.Set further down, so it sets the language
            // for its own prompts.
            L.Set(rt.Config.Language);
            // Importing a kit replaces the key that existing Agents paired against. Without
            // --force, the import is refused while any Agent is on record.
            if (rt.Agents.Count > 0 && !args.Contains("--force"))
            {
                Console.WriteLine(L.T("This Center already has Agents paired with its current key. Importing a kit replaces that key. Add --force to continue.",
                    "Center này đã có Agent ghép với khoá hiện tại. Nhập bộ khôi phục sẽ thay khoá đó. Thêm --force để tiếp tục."));
                return;
            }

            Console.Write(L.T("Recovery kit password: ", "Mật khẩu của bộ khôi phục: "));
            // The environment variable is read first, so scripted runs never block on the prompt.
            // A closed stdin makes ReadLine return null, which becomes an empty password.
            var password = Environment.GetEnvironmentVariable("LANMELIA_KIT_PASSWORD") ?? Console.ReadLine() ?? "";
            var (ok, message) = RecoveryKit.Import(System.IO.File.ReadAllText(args[1]), password,
                DataPaths.File("center.identity.json"));
            // On success, message is the kit's machine ID, printed in the confirmation line.
            if (ok)
            {
                Audit.Write("kit-imported", message);
                Console.WriteLine(L.F("Done. This machine is now Center {0}. Start the service, then open Protection to bring the backups back.",
                    "Xong. Máy này giờ là Center {0}. Khởi động dịch vụ, rồi mở mục Bảo vệ để lấy lại các bản backup.", message));
            }
            else Console.WriteLine(message);
            return;
        }

        L.Set(rt.Config.Language);

        // UseWindowsService/UseSystemd may switch the working directory to the
        // exe folder. Our wwwroot contents lives in the content root, so keep it
        // explicit or the UI 404s when run as a Windows service.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Each of these calls only takes effect under its own service manager and does nothing
        // otherwise, so both can stay.
        builder.Host.UseWindowsService(o => { o.ServiceName = "LanmeLia Center"; });
        builder.Host.UseSystemd();
        // Framework logs below Warning are dropped. The app's own events go through AppLog.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        builder.WebHost.ConfigureKestrel(k =>
        {
            // The UI listens on the configured port; when network access is
            // allowed it listens on all interfaces, otherwise it stays loopback.
            if (rt.Config.UiAllowNetwork) k.ListenAnyIP(rt.Config.UiPort);
            else k.Listen(IPAddress.Loopback, rt.Config.UiPort);

            // The agent API always listens on the network -- Agents connect in.
            k.ListenAnyIP(rt.Config.AgentPort);

            // This cap applies to every endpoint on both ports, including the agent API. Larger
            // bodies are rejected.
            k.Limits.MaxRequestBodySize = 16 * 1024 * 1024;
            k.Limits.MaxConcurrentConnections = 2000;
            // Clients that send headers slowly are dropped after 15 s instead of holding one of
            // the 2000 connection slots.
            k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
        });

        builder.Services.AddSingleton(rt);
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<Safeguards>();
        builder.Services.AddSingleton<OffsiteService>();
        // The service is registered as a singleton and then as a hosted service that resolves that
        // same instance. Components that inject it therefore see the running background worker,
        // not a second copy.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<OffsiteService>());
        // Scoped means one instance per Blazor circuit.
        builder.Services.AddScoped<LanmeLia.Center.Components.Ui.UiFeedback>();
        builder.Services.AddSingleton<PrepareService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PrepareService>());
        builder.Services.AddSingleton<RestoreService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RestoreService>());
        builder.Services.AddSingleton<IngestService>();
        builder.Services.AddSingleton<PairingService>();
        builder.Services.AddSingleton<PullService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PullService>());
        builder.Services.AddSingleton<MirrorService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MirrorService>());
        builder.Services.AddHostedService<MaintenanceService>();

        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        var app = builder.Build();
        var license = app.Services.GetRequiredService<LicenseService>();

        // Agent API listens only on the configured agent port.
        ApiGuard.UseApiPort(app, () => rt.Config.AgentPort, 64);

        app.UseStaticFiles();

        // Web UI protection. Agents talk on their own API port and use their
        // service token/HMAC there, not this browser PIN cookie.
        PinAuth.Use(app, rt, license);

        // UseAntiforgery has to come after the auth middleware and before the endpoints are
        // mapped. Razor component form posts depend on it.
        app.UseAntiforgery();
        CenterApi.Map(app);
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

        AppLog.Info(L.T($"LanmeLia Center started · UI at http://localhost:{rt.Config.UiPort}",
                        $"LanmeLia Center khởi động · giao diện http://localhost:{rt.Config.UiPort}") +
                    L.T($" · accepting Agents on port {rt.Config.AgentPort}",
                        $" · nhận Agent ở cổng {rt.Config.AgentPort}"), "center");
        // The license check runs in the background so startup does not wait on it. Its result and
        // any exception are not observed here.
        _ = license.CheckAsync();

        app.Run();
    }
}
