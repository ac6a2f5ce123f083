using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

public class PairingService
{
    private readonly CenterRuntime _rt;
    private readonly LicenseService _license;
    private readonly object _pairGate = new(); // tra mã chỉ qua một Agent mỗi lần — chống đoán mã

    public PairingService(CenterRuntime rt, LicenseService license)
    {
        _rt = rt;
        _license = license;
    }

    /// <summary>
    /// Ghi nhận Agent đã ghép — luôn ở trạng thái CHỜ XÁC NHẬN: Center chưa nhận backup
    /// cho tới khi người vận hành xác nhận mã trên Center.
    /// </summary>
    private AgentRecord NewRecord(PeerInfo peer, ConnectionMode mode, string? agentUrl, string confirmCode)
    {
        // Tên lấy từ phía bên kia — loại bỏ ký tự điều khiển trước khi tin dùng/hiển thị/ghi log.
        peer.Name = AppLog.Clean(peer.Name, 64);
        // Pairing a known NodeId again reuses its record, so only the fields set below are
        // replaced.
        var a = _rt.GetAgent(peer.NodeId) ?? new AgentRecord();
        a.Peer = peer;
        a.Mode = mode;
        a.AgentUrl = agentUrl;
        a.PairedAt = DateTime.Now;
        a.ConfirmCode = confirmCode;
        a.LastSeen = DateTime.Now;
        // Reset even for an agent that was confirmed before, so every re-pairing needs a fresh
        // operator confirmation before backups are accepted.
        a.Confirmed = false;
        // Lưu ngay với tên từ Agent.
        a.Status.Name = peer.Name;
        _rt.SaveAgent(a);
        _rt.SignPlan(a);
        return a;
    }

    public void Confirm(string agentId)
    {
        var a = _rt.GetAgent(agentId);
        // Repeat calls and unknown ids do nothing, so each confirmation is saved and logged once.
        if (a == null || a.Confirmed) return;
        a.Confirmed = true;
        _rt.SaveAgent(a);
        AppLog.Ok(L.F("Agent {0} confirmed (code {1}) — the Center now accepts its backups",
            "Đã xác nhận Agent {0} (mã {1}) — Center bắt đầu nhận backup", a.Name, a.ConfirmCode), "pair");
    }

    /// <summary>
    /// Bounds are checked before any key work: NodeId exactly 16 chars, each public key 61 to 399
    /// chars, and a name of at most 200.
    /// </summary>
    private static bool ValidPeer(PeerInfo p)
        => p.NodeId.Length == 16
        && p.SignPub.Length is > 60 and < 400 && p.DhPub.Length is > 60 and < 400
        && p.Name.Length <= 200;

    /// <summary>Agent gọi tới (chiều đảo): ghép cặp khi Center mở cổng nhận.</summary>
    public PairResponse HandleIncoming(PairRequest req, string remote)
    {
        if (string.IsNullOrWhiteSpace(_rt.Config.PublicAddress))
            return new PairResponse { Ok = false, Message = L.T("This Center does not accept incoming Agent connections", "Center chưa bật nhận Agent gọi tới") };
        if (!_rt.CodeValid)
            return new PairResponse { Ok = false, Message = L.T("The code has expired — create a new one on the Center", "Mã đã hết hạn — tạo mã mới trên Center") };
        if (req.Protocol < 2)
            return new PairResponse { Ok = false, Message = L.T("This Agent runs an older version — upgrade the Agent to the same version as the Center", "Agent đang chạy bản cũ — nâng cấp Agent lên cùng phiên bản với Center") };
        if (req.Role != "agent")
            return new PairResponse { Ok = false, Message = L.T("Wrong role", "Sai vai trò") };
        // Kiểu & kích thước dữ liệu từ mạng: giá trị sai dạng (kiểu khác, khoá quá ngắn)
        // không được ném ngoại lệ xuống tầng middleware (trả 500 và để lộ chi tiết nội bộ).
        if (!ValidPeer(req.Peer) || !Pairing.NonceOk(req.Nonce) || req.Proof.Length > 100)
            return new PairResponse { Ok = false, Message = L.T("Malformed pairing request", "Yêu cầu ghép cặp sai định dạng") };
        // Trần số Agent — kiểm tra trước khi thử mã.
        if (_rt.GetAgent(req.Peer.NodeId) == null && !_license.CanAddAgent)
            return new PairResponse { Ok = false,
                Message = L.F("The Center has used all {0} Agent slots — buy more slots on the Center", "Center đã dùng hết {0} suất Agent — mua thêm suất trên Center", _license.Slots) };
        byte[] key; PeerInfo me; string myNonce, confirmCode; AgentRecord rec;
        lock (_pairGate)
        {
            // Checked again under the lock because a request that passed the first check may find
            // the code already used by another request that matched while it waited.
            if (!_rt.CodeValid)
                return new PairResponse { Ok = false, Message = L.T("The code has expired — create a new one on the Center", "Mã đã hết hạn — tạo mã mới trên Center") };
            key = Pairing.DeriveKey(_rt.ActiveCode, req.Nonce);
            if (!Pairing.ProofEquals(Pairing.RequestProof(key, req.Role, req.Peer, req.Nonce), req.Proof))
            {
                _rt.WrongPairCode();
                AppLog.WarnLimited("pair:" + remote, L.F("Pairing attempt with a wrong code from {0}", "Ghép cặp sai mã từ {0}", remote), "pair", 5);
                return new PairResponse { Ok = false, Message = L.T("Wrong pairing code", "Sai mã ghép cặp") };
            }
            // Checked after the proof but before ClearCode, so a request whose NodeId does not
            // match its signing key is refused and the code stays usable.
            if (NodeIdentity.IdFromSignPub(req.Peer.SignPub) != req.Peer.NodeId)
                return new PairResponse { Ok = false, Message = L.T("Machine ID does not match its key", "Mã máy không khớp khoá") };
            _rt.ClearCode(); // mã dùng một lần — chỉ huỷ sau khi đã khớp Agent hợp lệ
        }
        // Runs outside the lock. The code is already cleared, so no other request can get here
        // with it.
        me = _rt.Identity.ToPeer(_rt.Config.Name);
        myNonce = Pairing.NewNonce();
        confirmCode = Pairing.ConfirmCode(key, me, req.Peer);
        rec = NewRecord(req.Peer, ConnectionMode.AgentCallsCenter, null, confirmCode);
        // Set only on this incoming path; PairWithAgentAsync does not update it.
        LastPaired = (rec.Name, confirmCode, DateTime.Now, rec.Id);
        AppLog.Ok(L.F("Agent {0} ({1}) paired · confirmation code {2} · waiting for confirmation on the Center",
            "Agent {0} ({1}) đã ghép · mã xác nhận {2} · chờ xác nhận trên Center", rec.Name, remote, confirmCode), "pair");
        return new PairResponse
        {
            Ok = true, Peer = me, Nonce = myNonce, ConfirmCode = confirmCode,
            Proof = Pairing.ResponseProof(key, me, myNonce, req.Peer, req.Nonce),
        };
    }

    /// <summary>Agent vừa ghép gần nhất qua cổng nhận (tên, mã xác nhận, thời điểm, mã Agent).</summary>
    public (string Name, string Code, DateTime At, string AgentId)? LastPaired { get; private set; }

    /// <summary>Ghép cặp: Center gọi Agent (chiều cũ) bằng mã đang hiển thị trên Agent.</summary>
    public async Task<(bool Ok, string Message, string? AgentId)> PairWithAgentAsync(
        string agentUrl, string code, CancellationToken ct = default)
    {
        // This path checks slots before the agent's id is known, so a known agent being paired
        // again also needs a free slot.
        if (!_license.CanAddAgent)
            return (false, L.F("All {0} Agent slots are in use", "Đã dùng hết {0} suất Agent", _license.Slots), null);
        agentUrl = agentUrl.Trim();
        if (!agentUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) agentUrl = "http://" + agentUrl;
        if (!agentUrl[(agentUrl.IndexOf("://") + 3)..].Contains(':')) agentUrl += ":8731";

        var me = _rt.Identity.ToPeer(_rt.Config.Name);
        var nonce = Pairing.NewNonce();
        // Key derivation runs on the thread pool so the calling thread is not held while it runs.
        var key = await Task.Run(() => Pairing.DeriveKey(code, nonce), ct);
        var req = new PairRequest
        {
            Role = "center", Peer = me, Nonce = nonce,
            Proof = Pairing.RequestProof(key, "center", me, nonce),
        };

        try
        {
            var cli = new SignedClient(_rt.Identity, TimeSpan.FromSeconds(20));
            var resp = await cli.PostPlainAsync<PairResponse>(agentUrl, "/api/v1/pair", req, ct);
            // When a reply reports a protocol below 2, the upgrade hint is added to the agent's
            // own message.
            if (resp == null || !resp.Ok)
                return (false, (resp?.Message ?? L.T("The Agent did not respond", "Agent không phản hồi"))
                    + (resp != null && resp.Protocol < 2 ? L.T(" (the Agent runs an older version — upgrade it to the same version as the Center)", " (Agent đang chạy bản cũ — nâng cấp lên cùng phiên bản với Center)") : ""), null);

            // Only an agent that knows the code can produce this proof over both peers and both
            // nonces, so a stranger answering at the URL cannot pose as the agent.
            var expect = Pairing.ResponseProof(key, resp.Peer, resp.Nonce, me, nonce);
            if (!Pairing.ProofEquals(expect, resp.Proof))
                return (false, L.T("The Agent returned an invalid proof — possible impersonation, cancelled", "Agent trả lời sai bằng chứng — có thể bị giả mạo, đã huỷ"), null);
            if (NodeIdentity.IdFromSignPub(resp.Peer.SignPub) != resp.Peer.NodeId)
                return (false, L.T("The Agent machine ID does not match its key", "Mã máy Agent không khớp khoá"), null);

            // Cả hai phía cùng tính mã này — đối chiếu được bằng mắt trước khi bấm xác nhận
            var confirmCode = Pairing.ConfirmCode(key, me, resp.Peer);
            var rec = NewRecord(resp.Peer, ConnectionMode.CenterCallsAgent, agentUrl, confirmCode);
            AppLog.Ok(L.F("Paired Agent {0} ({1}) · confirmation code {2}",
                "Đã ghép Agent {0} ({1}) · mã xác nhận {2}", resp.Peer.Name, agentUrl, confirmCode), "pair");
            return (true, confirmCode, rec.Id);
        }
        catch (Exception e) { return (false, L.F("Cannot reach the Agent: {0}", "Không gọi được Agent: {0}", e.Message), null); }
    }

}
