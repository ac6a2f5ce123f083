using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Security;

/// <summary>Cửa PIN cho giao diện Web (một PIN đặt lần đầu, HttpOnly cookie). Dùng chung cho mọi app.</summary>
public sealed class UiAuthOptions
{
    public required string AppName { get; init; }
    public required Func<string> MachineName { get; init; }
    public required Func<string> GetHash { get; init; }   // chưa đặt → trả chuỗi rỗng
    public required Action<string> SetHash { get; init; }
    public required Func<int> UiPort { get; init; }
    public required Func<bool> LoopbackOnly { get; init; }
    /// <summary>Dòng cuối trang đăng nhập (mỗi app một nội dung riêng).</summary>
    public Func<string>? Footer { get; init; }
    /// <summary>Sau khi xác thực: nếu trả về path khác null thì chuyển hướng tới đó (wizard dở dang).</summary>
    public Func<PathString, string?>? RedirectAfterAuth { get; init; }
}

/// <summary>Cửa PIN cho giao diện Web — một mã PIN đặt lần đầu. HttpOnly cookie.</summary>
public static class UiAuth
{
    const string Cookie = "sb_session";
    /// <summary>
    /// Sessions live only in process memory; a restart signs everyone out.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTime> Sessions = new();
    // Chống đoán PIN theo IP: 5 lần sai = khoá, thời gian khoá tăng dần.
    sealed class Attempt { public int Fails; public int Level; public DateTime LockedUntil; public DateTime Last; }
    /// <summary>
    /// Plain Dictionary, so every read and write must hold Gate.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Attempt> Attempts = new();
    /// <summary>
    /// One gate serializes both the first-PIN write and every PIN check, including the 400 ms delay
    /// after a wrong PIN.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// StartsWithSegments matches whole segments, so "/login" covers "/login/x" but not "/loginx".
    /// Paths listed here bypass the session cookie entirely.
    /// </summary>
    static bool IsPublic(PathString p) =>
        p.StartsWithSegments("/login") || p.StartsWithSegments("/api/v1") ||
        p.StartsWithSegments("/app.css") || p.StartsWithSegments("/favicon.ico") || p.StartsWithSegments("/favicon.svg") || p.StartsWithSegments("/logo.svg");

    /// <summary>
    /// Host header forms of loopback; IPv6 is accepted with or without brackets.
    /// </summary>
    static bool IsLocalHostName(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host == "127.0.0.1" || host == "[::1]" || host == "::1";

    const string Logo = "<svg width=\"72\" height=\"72\" viewBox=\"0 0 120 120\" aria-hidden=\"true\"><path d='M60 4 L108 20 V58 C108 88 88 108 60 117 C32 108 12 88 12 58 V20 Z' fill='#12355B'/><path d='M60 11 L101 25 V58 C101 84 84 101 60 109 C36 101 19 84 19 58 V25 Z' fill='none' stroke='#C9A227' stroke-width='2'/><g transform='translate(18 18) scale(.7)' fill='#FFFFFF'><circle cx='60' cy='21' r='12' fill='none' stroke='#E2C25B' stroke-width='3.5'/><path d='M53 38 C40 22 23 11 8 10 C11 30 16 54 31 68 C38 60 46 52 53 46 Z'/><path d='M67 38 C80 22 97 11 112 10 C109 30 104 54 89 68 C82 60 74 52 67 46 Z'/><path d='M20 22 C30 30 40 38 48 44 M16 36 C26 44 36 50 44 54 M100 22 C90 30 80 38 72 44 M104 36 C94 44 84 50 76 54' fill='none' stroke='#12355B' stroke-width='2' stroke-linecap='round'/><circle cx='60' cy='24' r='7.5'/><path d='M51 34 C46 42 43 66 38 110 H82 C77 66 74 42 69 34 C64 31 56 31 51 34 Z'/><path d='M86 30 V114' stroke='#E2C25B' stroke-width='4' stroke-linecap='round'/></g></svg>";
    const string ErrIcon = "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M9 9l6 6M15 9l-6 6\"/></svg>";

    public static void Use(WebApplication app, UiAuthOptions o)
    {
        app.Use(async (ctx, next) =>
        {
            // Chống DNS rebinding: giao diện nghe loopback thì Host khác localhost là tên miền lạ trỏ về
            // đây. Chỉ kiểm khi nghe loopback.
            if (ctx.Connection.LocalPort == o.UiPort() && o.LoopbackOnly() && !IsLocalHostName(ctx.Request.Host.Host))
            {
                ctx.Response.StatusCode = StatusCodes.Status421MisdirectedRequest;
                await ctx.Response.WriteAsync("This interface only answers to http://localhost");
                return;
            }
            if (IsPublic(ctx.Request.Path)) { await next(); return; }
            var s = ctx.Request.Cookies[Cookie];
            // Unknown and expired ids fail the same way; an expired id is dropped here.
            if (s == null || !Sessions.TryGetValue(s, out var exp) || exp < DateTime.Now)
            {
                if (s != null) Sessions.TryRemove(s, out _);
                // Có thể là kết nối của Blazor — không chuyển hướng, trả 401
                if (ctx.Request.Path.StartsWithSegments("/_blazor") || ctx.Request.Path.StartsWithSegments("/_framework"))
                { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
                ctx.Response.Redirect("/login");
                return;
            }
            // Runs on every authenticated request; the callback must return null once the request
            // is already at its target, or the browser is redirected in a loop.
            var to = o.RedirectAfterAuth?.Invoke(ctx.Request.Path);
            if (to != null) { ctx.Response.Redirect(to); return; }
            await next();
        });

        app.MapGet("/login", (HttpContext ctx) => Html(Page(o, ctx, null)));
        app.MapPost("/login", async (HttpContext ctx) =>
        {
            // Caps the form body at 8 KiB before it is parsed.
            ApiGuard.LimitBody(ctx, 8 * 1024);
            var form = await ctx.Request.ReadFormAsync();
            // Trim applies both when setting and checking, so surrounding spaces are never part of
            // a PIN.
            var pin = (form["pin"].ToString() ?? "").Trim();
            // A missing remote address maps to IPAddress.None: such clients share one lockout
            // entry and, not being loopback, cannot set the first PIN.
            var ip = ctx.Connection.RemoteIpAddress ?? IPAddress.None;
            var ipKey = ip.ToString();
            // The length cap runs before any hashing.
            if (pin.Length > 200) return Html(Page(o, ctx, L.T("Too long", "Quá dài")));

            // The first-PIN path never touches Attempts and is reachable only from loopback.
            if (o.GetHash().Length == 0)
            {
                // PIN đầu tiên chỉ đặt được từ chính máy này.
                if (!IPAddress.IsLoopback(ip))
                    return Html(Page(o, ctx, L.T("The first PIN can only be set from this machine itself (open http://localhost on it)", "PIN đầu tiên chỉ đặt được từ chính máy này (mở http://localhost trên máy đó)")));
                // Trình duyệt gửi Origin khi POST form: chỉ nhận form gửi từ chính trang này.
                var origin = ctx.Request.Headers["Origin"].ToString();
                if (origin.Length != 0 && !string.Equals(origin, $"{ctx.Request.Scheme}://{ctx.Request.Host}", StringComparison.OrdinalIgnoreCase))
                    return Html(Page(o, ctx, L.T("The first PIN can only be set from this interface's own page", "PIN đầu tiên chỉ đặt được từ chính trang của giao diện này")));
                var pin2 = (form["pin2"].ToString() ?? "").Trim();
                if (pin.Length < 6) return Html(Page(o, ctx, L.T("Use at least 6 characters", "Dùng ít nhất 6 ký tự")));
                if (pin != pin2) return Html(Page(o, ctx, L.T("The two entries do not match", "Hai lần nhập không giống nhau")));
                await Gate.WaitAsync();
                try
                {
                    // Hai request đồng thời đều thấy rỗng: chỉ giữ cái vào trước, lần sau trả trang thường
                    if (o.GetHash().Length != 0) return Html(Page(o, ctx, L.T("A PIN was just set — sign in with it", "PIN vừa được đặt — hãy đăng nhập")));
                    o.SetHash(Secret.HashPin(pin));
                }
                finally { Gate.Release(); }
                // Falls through to session creation, so whoever set the PIN is signed in at once.
                AppLog.Info(L.F("{0} sign-in PIN set", "Đã đặt PIN đăng nhập {0}", o.AppName), "auth");
            }
            else
            {
                await Gate.WaitAsync();
                try
                {
                    var now = DateTime.Now;
                    // Khi bảng quá lớn: bỏ các IP không sai lần nào trong 2 giờ qua.
                    if (Attempts.Count > 10000) { foreach (var k in Attempts.Where(kv => kv.Value.Last < now.AddHours(-2)).Select(kv => kv.Key).ToList()) Attempts.Remove(k); }
                    // An entry survives only after a failure; a success removes it below.
                    if (!Attempts.TryGetValue(ipKey, out var att)) Attempts[ipKey] = att = new Attempt();
                    if (now < att.LockedUntil)
                        return Html(Page(o, ctx, L.F("Too many failed attempts — try again in {0} min", "Sai quá nhiều lần — thử lại sau {0} phút", (int)(att.LockedUntil - now).TotalMinutes + 1)));
                    var hash = o.GetHash();
                    if (!Secret.VerifyPin(pin, hash))
                    {
                        att.Last = now;
                        // Every fifth failure locks and clears Fails. Lock length is min(60,
                        // 2^Level) minutes with Level capped at 6: 1, 2, 4, 8, 16, 32, then 60 for
                        // every later lock. Level resets only when the entry is removed.
                        if (++att.Fails >= 5) { att.Fails = 0; att.LockedUntil = now.AddMinutes(Math.Min(60, 1 << Math.Min(att.Level, 6))); att.Level++; }
                        AppLog.WarnLimited("pin:" + ipKey, L.F("Wrong PIN entered from {0}", "Nhập sai PIN từ {0}", ipKey), "auth", 5);
                        // This delay is taken while Gate is held.
                        await Task.Delay(400); return Html(Page(o, ctx, L.T("Incorrect PIN", "PIN không đúng")));
                    }
                    // Success clears both the fail count and the lock level for this IP.
                    Attempts.Remove(ipKey);
                    // Hash kiểu cũ → hash lại khi biết đúng mã người dùng gõ
                    if (Secret.PinNeedsRehash(hash)) o.SetHash(Secret.HashPin(pin));
                }
                finally { Gate.Release(); }
            }
            // Expired sessions are swept on each successful login so the table does not keep dead
            // ids.
            foreach (var kv in Sessions) if (kv.Value < DateTime.Now) Sessions.TryRemove(kv.Key, out _);
            // 24 random bytes give a 48-character hex id.
            var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            Sessions[sid] = DateTime.Now.AddHours(12);
            // Cookie and server entry both last 12 hours, but only the server entry decides
            // validity. Strict SameSite keeps the cookie off cross-site requests.
            ctx.Response.Cookies.Append(Cookie, sid, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Expires = DateTimeOffset.Now.AddHours(12) });
            return Results.Redirect("/");
        }).DisableAntiforgery();   // Form đăng nhập viết tay, không có token chống giả mạo

        app.MapGet("/logout", (HttpContext ctx) =>
        {
            var s = ctx.Request.Cookies[Cookie];
            if (s != null) Sessions.TryRemove(s, out _);
            // The server session is removed first, so a copied cookie no longer opens a session
            // after logout.
            ctx.Response.Cookies.Delete(Cookie);
            return Results.Redirect("/login");
        });
    }

    /// <summary>Trả trang login HTML viết tay.</summary>
    static IResult Html(string page) => Results.Content(page, "text/html; charset=utf-8");

    static string Page(UiAuthOptions o, HttpContext ctx, string? error)
    {
        static string H(string s) => WebUtility.HtmlEncode(s);
        // The form follows the stored hash at render time, so after a first-PIN race the loser
        // sees the sign-in form.
        var first = o.GetHash().Length == 0;
        // Every dynamic text, including error, machine name and footer, goes through HtmlEncode;
        // only the fixed SVG and field markup are inserted raw.
        var err = error == null ? "" : $"<div class=\"note err\" role=\"alert\">{ErrIcon}<div>{H(error)}</div></div>";
        // autocomplete new-password/current-password để trình quản lý mật khẩu nhận đúng trường.
        var pinFields = first
            ? $"<div><label class=\"lbl\" for=\"pin\">{H(L.T("New PIN or password (at least 6 characters)", "Đặt PIN hoặc mật khẩu (ít nhất 6 ký tự)"))}</label>" +
              $"<input class=\"inp\" id=\"pin\" name=\"pin\" type=\"password\" autocomplete=\"new-password\" autofocus></div>" +
              $"<div><label class=\"lbl\" for=\"pin2\">{H(L.T("Repeat", "Nhập lại"))}</label>" +
              $"<input class=\"inp\" id=\"pin2\" name=\"pin2\" type=\"password\" autocomplete=\"new-password\"></div>"
            : "<div><label class=\"lbl\" for=\"pin\">" + H(L.T("PIN", "Mã PIN")) + "</label><input class=\"inp\" id=\"pin\" name=\"pin\" type=\"password\" autocomplete=\"current-password\" autofocus></div>";
        var lead = first ? L.T("First run: set a PIN to protect this interface", "Lần đầu chạy: đặt PIN để bảo vệ giao diện") : L.T("Enter your PIN to open", "Nhập mã PIN để mở");
        var btn = first ? L.T("Save PIN", "Lưu PIN") : L.T("Open", "Mở");
        var foot = o.Footer?.Invoke() ?? "";
        // Trang độc lập (không dùng layout Blazor): gắn app.css chung để đồng bộ giao diện, kèm icon trang web
        // và viewport cho mobile/tablet.
        return "<!DOCTYPE html><html lang=\"" + L.Lang + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
        "<title>" + H(o.AppName) + "</title><link rel=\"icon\" type=\"image/svg+xml\" href=\"/favicon.svg\"><link rel=\"stylesheet\" href=\"/app.css\"></head><body>\n" +
        "<main class=\"login\"><form class=\"box\" method=\"post\" action=\"/login\">\n" +
        "<div class=\"logo\">" + Logo + "</div>\n" +
        "<div style=\"text-align:center\"><h1>" + H(o.AppName) + $"</h1><div class=\"desc\">{H(o.MachineName())} · {H(lead)}</div></div>\n" +
        err + pinFields + "\n" +
        "<button class=\"btn primary\" type=\"submit\" style=\"min-height:48px\">" + H(btn) + "</button>\n" +
        "<div class=\"foot\"><span class=\"sub\">" + H(foot) + "</span></div>\n" +
        "</form></main></body></html>";
    }
}
