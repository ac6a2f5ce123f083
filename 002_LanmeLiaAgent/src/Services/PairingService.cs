/*
 * Pairs this Agent with a Center in either direction, using a shared code that neither side sends
 * in the clear. In the outbound path the Agent posts a request whose proof comes from a key
 * derived from the code and a fresh nonce. It then checks the Center's response proof and that the
 * Center's node id matches its signing key. In the inbound path a Center's request is checked
 * against the Agent's active code under a lock, and the Agent answers with its own proof. Both
 * paths store an unconfirmed CenterLink with a confirmation code, drop the current plan and save
 * config and state. Confirm and Unpair later change that link.
 */
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>
/// Handshake — the Agent reaches Center: pair-and-confirm matched code.
/// </summary>
public class PairingService
{
    private readonly AgentRuntime _rt;
    /// <summary>
    /// Serializes inbound pairing so that one request's recheck of the code, proof check and
    /// ClearCode call all finish before another request reads the active code.
    /// </summary>
    private readonly object _pairGate = new();

    public PairingService(AgentRuntime rt) => _rt = rt;

    // ---- Agent → Center (outbound) ----

    public async Task<(bool Ok, string Message)> PairWithCenterAsync(string centerUrl, string code, CancellationToken ct = default)
    {
        centerUrl = centerUrl.Trim();
        if (!centerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !centerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            centerUrl = "http://" + centerUrl;

        var me = _rt.Identity.ToPeer(_rt.Config.Name);
        var nonce = Pairing.NewNonce();
        // Key derivation runs on the thread pool. The token only stops it if it is already
        // cancelled before the work starts.
        var key = await Task.Run(() => Pairing.DeriveKey(code, nonce), ct);
        var req = new PairRequest
        {
            Role = "agent",
            Peer = me,
            Nonce = nonce,
            Proof = Pairing.RequestProof(key, "agent", me, nonce)
        };

        try
        {
            var signed = new SignedClient(_rt.Identity, TimeSpan.FromSeconds(20));
            var resp = await signed.PostPlainAsync<PairResponse>(centerUrl, "/api/v1/pair", req, ct);
            // A null response gives the fallback text with no upgrade hint. A refusal that reports
            // Protocol 1 gets the Center's own message plus the upgrade hint.
            if (resp is null || !resp.Ok)
                return (false, (resp?.Message ?? L.T("The Center did not respond", "Center không phản hồi"))
                               + (resp is { Protocol: < 2 } ? L.T(" (the Center runs an older version — upgrade it to the same version as the Agent)", " (Center đang chạy bản cũ — nâng cấp lên cùng phiên bản với Agent)") : ""));

            // the Center proves the code too — without this check anyone who lands on the
            // address could masquerade as the Center and receive the Agent's backup
            var expect = Pairing.ResponseProof(key, resp.Peer, resp.Nonce, me, nonce);
            if (!Pairing.ProofEquals(expect, resp.Proof))
                return (false, L.T("The Center returned an invalid proof — possible impersonation, cancelled", "Center trả lời sai bằng chứng — có thể bị giả mạo, đã huỷ"));

            // the machine ID must match the public key
            if (NodeIdentity.IdFromSignPub(resp.Peer.SignPub) != resp.Peer.NodeId)
                return (false, L.T("The Center machine ID does not match its key", "Mã máy Center không khớp khoá"));

            // Derived from the shared key and both peers, and returned as the success Message so
            // the user can compare it with the code shown on the Center.
            var confirmCode = Pairing.ConfirmCode(key, me, resp.Peer);
            // The Center-supplied name goes through AppLog.Clean with a limit of 64 before it is
            // stored or logged.
            resp.Peer.Name = AppLog.Clean(resp.Peer.Name, 64);

            _rt.Config.Center = new CenterLink
            {
                Peer = resp.Peer,
                Mode = ConnectionMode.AgentCallsCenter,
                CenterUrl = centerUrl,
                PairedAt = DateTime.Now,
                ConfirmCode = confirmCode,
                // Nothing is sent to this Center until the codes are compared on the Pair page.
                Confirmed = false,
                LastContact = DateTime.Now
            };
            // Cleared so that a plan tied to a previous Center is not reused.
            _rt.State.Plan = null; // fresh plan after a new Center
            _rt.SaveConfig();
            _rt.SaveState();
            AppLog.Ok(L.F("Paired with Center {0} ({1}) · confirmation code {2}", "Đã ghép với Center {0} ({1}) · mã xác nhận {2}", resp.Peer.Name, centerUrl, confirmCode), "pair");
            return (true, confirmCode);
        }
        catch (Exception ex) when (ex is TaskCanceledException or HttpRequestException)
        {
            return (false, L.F("Cannot reach the Center at {0}. Check on the Center machine: (1) the LanmeLia Center service is running; (2) port {1} is allowed in Windows Firewall; (3) if it is a VPS/cloud server, port {1} is open in the provider's firewall; (4) the address is the Center's public IP. Details: {2}", "Không kết nối được Center tại {0}. Kiểm tra trên máy Center: (1) dịch vụ LanmeLia Center đang chạy; (2) Windows Firewall cho phép cổng {1}; (3) nếu là VPS/cloud: đã mở cổng {1} trong firewall của nhà cung cấp; (4) địa chỉ đúng là IP public của Center. Chi tiết: {2}", centerUrl, Uri.TryCreate(centerUrl, UriKind.Absolute, out var _u) ? _u.Port : 8721, ex.Message));
        }
        catch (Exception ex)
        {
            // Any other failure, including ones thrown by the proof checks or the saves, is
            // reported as a plain message rather than thrown.
            return (false, L.F("Cannot reach the Center: {0}", "Không gọi được Center: {0}", ex.Message));
        }
    }

    // ---- Center → Agent (inbound) ----

    public PairResponse HandleIncoming(PairRequest req, string remoteAddress)
    {
        // Cheap refusals come first, before any key derivation: inbound disabled, no valid code,
        // old protocol, wrong role.
        if (!_rt.Config.AllowInbound)
            return new PairResponse { Ok = false, Message = L.T("This Agent does not accept incoming connections", "Agent không cho kết nối vào") };
        if (!_rt.CodeValid)
            return new PairResponse { Ok = false, Message = L.T("The code has expired — create a new one on the Agent", "Mã đã hết hạn — tạo mã mới trên Agent") };
        if (req.Protocol < 2)
            return new PairResponse { Ok = false, Message = L.T("This Center runs an older version — upgrade the Center to the same version as the Agent", "Center đang chạy bản cũ — nâng cấp Center lên cùng phiên bản với Agent") };
        if (req.Role != "center")
            return new PairResponse { Ok = false, Message = L.T("Only a Center can pair with an Agent", "Chỉ Center được ghép vào Agent") };

        // a valid request has a 16-character id, two keys of bounded length and a short nonce —
        // reject anything else early so a flood of bogus pair requests can't churn CPU
        if (req.Peer.NodeId?.Length != 16 ||
            req.Peer.SignPub is not { Length: >= 60 and <= 400 } ||
            req.Peer.DhPub is not { Length: >= 60 and <= 400 } ||
            (req.Peer.Name?.Length ?? 0) > 200 ||
            !Pairing.NonceOk(req.Nonce) || (req.Proof?.Length ?? 0) > 100)
            return new PairResponse { Ok = false, Message = L.T("Malformed pairing request", "Yêu cầu ghép cặp sai định dạng") };

        // The Agent's own nonce is created outside the lock. It is used only in the response
        // proof.
        var me = _rt.Identity.ToPeer(_rt.Config.Name);
        var agentNonce = Pairing.NewNonce();
        byte[] key;
        string confirm;
        lock (_pairGate)
        {
            // Checked again inside the lock, because a concurrent request may have paired and
            // cleared the code after the first check.
            if (!_rt.CodeValid)
                return new PairResponse { Ok = false, Message = L.T("The code has expired — create a new one on the Agent", "Mã đã hết hạn — tạo mã mới trên Agent") };
            // The key comes from this Agent's active code and the Center's nonce. It matches only
            // if the Center used the same code.
            key = Pairing.DeriveKey(_rt.ActiveCode, req.Nonce);
            var good = Pairing.ProofEquals(Pairing.RequestProof(key, req.Role, req.Peer, req.Nonce), req.Proof);
            if (!good)
            {
                // Wrong codes are reported to the runtime. Log warnings are rate-limited per
                // remote address with a limit of 5.
                _rt.WrongPairCode();
                AppLog.WarnLimited("pair:" + remoteAddress, L.F("Pairing attempt with a wrong code from {0}", "Ghép cặp sai mã từ {0}", remoteAddress), "pair", 5);
                return new PairResponse { Ok = false, Message = L.T("Wrong pairing code", "Sai mã ghép cặp") };
            }
            // The id check runs only after the proof succeeds. An id mismatch does not count as a
            // wrong code.
            if (NodeIdentity.IdFromSignPub(req.Peer.SignPub) != req.Peer.NodeId)
                return new PairResponse { Ok = false, Message = L.T("Machine ID does not match its key", "Mã máy không khớp khoá") };

            confirm = Pairing.ConfirmCode(key, me, req.Peer);
            req.Peer.Name = AppLog.Clean(req.Peer.Name, 64);
            _rt.Config.Center = new CenterLink
            {
                Peer = req.Peer,
                Mode = ConnectionMode.CenterCallsAgent,
                PairedAt = DateTime.Now,
                ConfirmCode = confirm,
                Confirmed = false,
                LastContact = DateTime.Now
            };
            _rt.State.Plan = null;
            _rt.ClearCode(); // one successful pairing finishes the code
            _rt.SaveConfig();
            _rt.SaveState();
        }
        // Logged after the lock is released, so the log call does not hold up other pairing
        // requests.
        AppLog.Ok(L.F("Center {0} ({1}) paired with this Agent · confirmation code {2}", "Center {0} ({1}) đã ghép vào Agent · mã xác nhận {2}", req.Peer.Name, remoteAddress, confirm), "pair");

        // The response proof binds both peers and both nonces. This lets the Center verify this
        // Agent the same way PairWithCenterAsync verifies a Center.
        var resp = new PairResponse
        {
            Ok = true,
            Peer = me,
            Nonce = agentNonce,
            ConfirmCode = confirm,
            Proof = Pairing.ResponseProof(key, me, agentNonce, req.Peer, req.Nonce)
        };
        return resp;
    }

    // ---- Confirmation: the user clicks Confirm ----

    public void Confirm()
    {
        var l = _rt.Config.Center;
        // Does nothing when there is no link or it is already confirmed. Only config is saved,
        // because state is untouched.
        if (l is null || l.Confirmed) return;
        l.Confirmed = true;
        _rt.SaveConfig();
        AppLog.Ok(L.F("Center {0} confirmed (code {1})", "Đã xác nhận Center {0} (mã {1})", l.Peer.Name, l.ConfirmCode), "pair");
    }

    public void Unpair()
    {
        // Does nothing when not paired. Otherwise it drops the link and the plan, as a new pairing
        // does, and saves both.
        if (_rt.Config.Center is null) return;
        AppLog.Warn(L.F("Unpaired from Center {0}", "Gỡ ghép cặp với Center {0}", _rt.Config.Center.Peer.Name), "pair");
        _rt.Config.Center = null;
        _rt.State.Plan = null;
        _rt.SaveConfig();
        _rt.SaveState();
    }
}
