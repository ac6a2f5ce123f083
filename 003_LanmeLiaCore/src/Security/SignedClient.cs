using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Security;

/// <summary>Client gửi yêu cầu đã ký tới máy đã ghép cặp. Với POST JSON, phần thân được mã hoá AEAD.
/// Phản hồi luôn phải qua xác thực của kênh bảo mật.</summary>
public class SignedClient
{
    /// <summary>Thời gian tối đa không có byte mới giữa hai đầu; vượt quá thì cắt kết nối thay vì đợi mãi. Mặc định 90 giây.</summary>
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(90);

    private readonly HttpClient _http;
    private readonly NodeIdentity _me;
    private readonly TimeSpan _timeout;

    public SignedClient(NodeIdentity me, TimeSpan? timeout = null)
    {
        _me = me;
        // Without an explicit value, plain and encrypted JSON posts get a 5 minute stall window.
        _timeout = timeout ?? TimeSpan.FromMinutes(5);
        // The HttpClient total timeout is disabled; each call is bounded by its StallWatch token,
        // so a long transfer that keeps moving is never cut off by a fixed total.
        _http = new HttpClient(NetIo.NewHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>Ghép base + đường dẫn: base có thể từ file cũ lưu sót "/", chuỗi nối thẳng sẽ ra "//route".</summary>
    public static string Join(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;

    /// <summary>POST JSON thô, không ký và không mã hoá. Hạn đứng-hình lấy từ thời gian chờ của client.</summary>
    public Task<TRes> PostPlainAsync<TRes>(string baseUrl, string path, object body, CancellationToken ct) => Guard(async () =>
    {
        var bytes = Encoding.UTF8.GetBytes(JsonStore.Serialize(body));
        using var req = new HttpRequestMessage(HttpMethod.Post, Join(baseUrl, path)) { Content = new ByteArrayContent(bytes) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // StallWatch tự huỷ + giải phóng theo phạm vi.
        using var w = new StallWatch(ct, _timeout);
        using var res = await _http.SendAsync(req, w.Token);
        var content = await res.Content.ReadAsStringAsync(w.Token);
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"{(int)res.StatusCode}: {Short(content)}");
        return JsonStore.Deserialize<TRes>(content);
    }, ct);

    /// <summary>GET nhị phân. Tối đa MaxPayload (8 MiB + 4 KiB), chống phình RAM. Có ký request.</summary>
    public Task<byte[]> GetBytesAsync(PeerInfo peer, string baseUrl, string path, CancellationToken ct) => Guard<byte[]>(async () =>
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Join(baseUrl, path));
        // A GET has no body, so the signature covers the hash of an empty array.
        Sign(req, peer, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), RequestSigning.NewNonce(), []);
        using var w = new StallWatch(ct, StallTimeout);
        // Headers-only completion lets ReadAllAsync stream the body and stop at MaxPayload,
        // 8,388,608 + 4,096 = 8,392,704 bytes, instead of buffering it first.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
        if (!res.IsSuccessStatusCode) { var c = await res.Content.ReadAsStringAsync(w.Token); throw new HttpRequestException($"{(int)res.StatusCode}: {Short(c)}"); }
        return await NetIo.ReadAllAsync(res, NetLimits.Down, w, w.Token, MaxPayload);
    }, ct);

    /// <summary>Bọc lỗi: huỷ do đứng hình/quá giờ (không phải do người gọi huỷ) được đổi thành HttpRequestException.</summary>
    private static async Task<T> Guard<T>(Func<Task<T>> op, CancellationToken ct)
    {
        // Chỉ đổi lỗi khi token của người gọi chưa bị huỷ.
        try { return await op(); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new HttpRequestException(L.T("the connection stalled or timed out", "kết nối đứng hình hoặc quá thời gian chờ")); }
    }
    /// <summary>Gắn các header xác thực: node, thời điểm, nonce và chữ ký trên dạng chuẩn của yêu cầu kèm băm phần thân.</summary>
    private void Sign(HttpRequestMessage req, PeerInfo peer, long t, string nonce, byte[] body)
    {
        // The signed text includes the receiving peer's NodeId and the body hash, so the signature
        // covers who the request is for and exactly which bytes are sent.
        var payload = Encoding.UTF8.GetBytes(RequestSigning.Canonical(req.Method.Method, req.RequestUri!.PathAndQuery, t, nonce, peer.NodeId, Util.Sha256Hex(body)));
        var sig = _me.Sign(payload);
        req.Headers.Add("X-SB-Node", _me.NodeId);
        req.Headers.Add("X-SB-Time", t.ToString());
        req.Headers.Add("X-SB-Nonce", nonce);
        req.Headers.Add("X-SB-Sig", Convert.ToBase64String(sig));
    }

    // ─── LỚP BẢO MẬT APP: AEAD bên trong HTTP, tách khỏi TLS ───
    // Khoá lấy từ kênh bảo mật của cặp máy; dữ liệu liên kết gồm method, path, thời điểm, nonce (và mã trạng thái ở phản hồi).

    private const string SecHeader = "X-SB-Enc";
    // Trần nhận khi client kéo phản hồi nhị phân: 8 MiB + 4 KiB.
    private const long MaxPayload = 8L * 1024 * 1024 + 4096;

    /// <summary>PUT body thô đã cắt (đúng `count` byte): ký + gửi qua ThrottledContent + Touch watchdog; phản hồi được xác thực.
    /// Đẩy `count` byte ĐẦU của `data` mà KHÔNG đụng `data` gì thêm.</summary>
    public Task<SimpleResult> PutBytesAsync(PeerInfo peer, string baseUrl, string path, byte[] data, int count, CancellationToken ct) => Guard(async () =>
    {
        // Copies only when a prefix is wanted; when count equals data.Length the caller's array is
        // sent as is and must not change until the call returns. A count below zero or above
        // data.Length throws.
        var body = count == data.Length ? data : data.AsSpan(0, count).ToArray();
        using var w = new StallWatch(ct, StallTimeout);
        using var req = new HttpRequestMessage(HttpMethod.Put, Join(baseUrl, path))
        { Content = new ThrottledContent(body, NetLimits.Up, w) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Path, time and nonce are captured once because the response AAD must repeat exactly what
        // was signed.
        var pq = req.RequestUri!.PathAndQuery;
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = RequestSigning.NewNonce();
        // The signature covers only the count bytes actually sent, not the rest of data.
        Sign(req, peer, t, nonce, body);
        using var res = await _http.SendAsync(req, w.Token);
        // Marks progress once the send completes, before the reply is read.
        w.Touch();
        // allow409 lets a conflict reply come back as a SimpleResult instead of an exception.
        return JsonStore.Deserialize<SimpleResult>(await ReadSecureAsync(res, SecureChannel.For(_me, peer), "PUT", pq, t, nonce, allow409: true, w.Token));
    }, ct);

    /// <summary>POST JSON mã hoá app-layer; phản hồi cũng được mở và xác thực.</summary>
    /// <remarks>Phản hồi được mở TRƯỚC khi kiểm HTTP status, để thông báo lỗi là nội dung đã giải mã.</remarks>
    public Task<TRes> PostJsonAsync<TRes>(PeerInfo peer, string baseUrl, string path, object body, CancellationToken ct) => Guard(async () =>
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Join(baseUrl, path));
        var pq = req.RequestUri!.PathAndQuery;
        var ch = SecureChannel.For(_me, peer);
        var plain = Encoding.UTF8.GetBytes(JsonStore.Serialize(body));
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = RequestSigning.NewNonce();
        // The request AAD binds the ciphertext to method, path, time and nonce; the same t and
        // nonce are passed on to check the reply.
        var sealed_ = ch.Seal(plain, SecureChannel.RequestAad("POST", pq, t, nonce));
        req.Content = new ByteArrayContent(sealed_);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Signing covers the sealed bytes, so it must come after Seal.
        Sign(req, peer, t, nonce, sealed_);
        req.Headers.Add(SecHeader, "1");
        // StallWatch tự huỷ + giải phóng theo phạm vi.
        using var w = new StallWatch(ct, _timeout);
        using var res = await _http.SendAsync(req, w.Token);
        return JsonStore.Deserialize<TRes>(await ReadSecureAsync(res, ch, "POST", pq, t, nonce, allow409: false, w.Token));
    }, ct);

    /// <summary>Đọc + mở khung phản hồi. Lỗi nếu phản hồi không có X-SB-Enc hoặc giải AEAD thất bại.</summary>
    /// <param name="allow409">Cho phép trả về nội dung đã giải mã khi HTTP 409.</param>
    private static async Task<string> ReadSecureAsync(HttpResponseMessage res, SecureChannel ch, string method, string pq, long t, string nonce, bool allow409, CancellationToken ct)
    {
        // The whole body is read before the header check so error text can be shown on either
        // path.
        var raw = await res.Content.ReadAsByteArrayAsync(ct);
        var status = (int)res.StatusCode;
        if (!res.Headers.Contains(SecHeader))
        {
            // Không có X-SB-Enc: không tin nội dung thô; phản hồi thành công mà không xác thực thì coi là lỗi.
            var msg = Short(Encoding.UTF8.GetString(raw));
            // A success reply without X-SB-Enc is never returned to the caller, whatever its body
            // says.
            if (res.IsSuccessStatusCode) throw new HttpRequestException(L.T("The other machine sent an unauthenticated reply (old version, or the connection is being tampered with)", "Máy bên kia trả lời không xác thực (bản cũ, hoặc đường truyền đang bị can thiệp)"));
            throw new HttpRequestException($"{status}: {msg}");
        }
        string body;
        // Status is part of the response AAD, so a reply whose status code was changed in transit
        // fails Open.
        try { body = Encoding.UTF8.GetString(ch.Open(raw, SecureChannel.ResponseAad(method, pq, t, nonce, status))); }
        catch (CryptographicException) { throw new HttpRequestException(L.T("The reply failed authentication — it does not come from the paired machine or was altered in transit", "Phản hồi không qua được xác thực — không phải từ máy đã ghép hoặc đã bị sửa trên đường truyền")); }
        // This check runs only after Open, so any error text thrown here has been authenticated.
        if (!res.IsSuccessStatusCode && !(allow409 && status == 409))
            throw new HttpRequestException($"{status}: {Short(body)}");
        return body;
    }

    /// <summary>
    /// Error text is capped at 300 characters; shorter strings pass unchanged.
    /// </summary>
    private static string Short(string s) => s.Length > 300 ? s[..300] : s;
}
