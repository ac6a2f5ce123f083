// The stand-ins' host: one loopback port serving every outside server the programs talk to,
// each under its own path, so a single base URL can stand in for several of them.
//   dotnet run --project stubs/LanmeLia.Stubs -- --port 5099 --data /tmp/stubs --account user@example.com:password
using LanmeLia.Stubs;

var app = StubServer.Build(args);
await app.StartAsync();
// Kestrel's own start-up lines are below the log level kept, so say where we listen.
Console.WriteLine("LanmeLia stand-ins listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();

namespace LanmeLia.Stubs
{
    /// <summary>What the command line gives: the port, the folder that keeps everything, the one account.</summary>
    public sealed class StubOptions
    {
        public int Port { get; set; } = 5099;
        public string Data { get; set; } = Path.Combine(Path.GetTempPath(), "lanmelia-stubs");
        public string Email { get; set; } = "user@example.com";
        public string Password { get; set; } = "password";
        /// <summary>Bytes each store may hold before a write is refused with 507.</summary>
        public long Quota { get; set; } = 10L << 30;
        /// <summary>Entries per page of every listing.</summary>
        public int Page { get; set; } = 1000;

        public static StubOptions Parse(string[] args)
        {
            var o = new StubOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--port": o.Port = int.Parse(v); break;
                    case "--data": o.Data = Path.GetFullPath(v); break;
                    case "--account":
                        var cut = v.IndexOf(':');
                        if (cut <= 0) throw new ArgumentException("--account takes email:password");
                        o.Email = v[..cut]; o.Password = v[(cut + 1)..];
                        break;
                    case "--quota": o.Quota = long.Parse(v); break;
                    case "--page": o.Page = Math.Max(1, int.Parse(v)); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return o;
        }
    }

    public static class StubServer
    {
        /// <summary>The app with every stand-in mapped, bound to 127.0.0.1 only (port 0 picks a free one).</summary>
        public static WebApplication Build(string[] args)
        {
            var o = StubOptions.Parse(args);
            Directory.CreateDirectory(o.Data);
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(System.Net.IPAddress.Loopback, o.Port);
                // An off-site part is 16 MiB; room for that and its headers.
                k.Limits.MaxRequestBodySize = 64L << 20;
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var signIn = new DeviceSignIn(o);
            LicenceServer.Map(app, o);
            VaultServer.Map(app, o);
            AccountServer.Map(app, o);
            signIn.Map(app);
            DriveServer.Map(app, o, signIn);
            GraphServer.Map(app, o, signIn);
            TelegramServer.Map(app, o);
            return app;
        }

        /// <summary>The base this request reached us at, for the addresses we hand back (upload sessions, next pages).</summary>
        public static string BaseOf(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";

        /// <summary>The path as the client sent it, still escaped, without the query.</summary>
        public static string RawPath(HttpContext ctx)
        {
            var raw = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget ?? ctx.Request.Path.Value ?? "";
            var q = raw.IndexOf('?');
            return q < 0 ? raw : raw[..q];
        }

        public static async Task<byte[]> BodyAsync(HttpRequest r)
        {
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            return ms.ToArray();
        }

        public static string? Bearer(HttpRequest r)
        {
            var h = r.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
        }
    }
}
