using Microsoft.AspNetCore.Components;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Ui;

/// <summary>Dialog xác nhận / tiến độ / kết quả cho mọi thao tác dài, cùng
/// chỗ toast toàn cục cho kết quả ok/err.</summary>
public class UiFeedback
{
    public enum Phase
    {
        Confirm, // hỏi xác nhận
        Working, // đang chạy: không cho đóng
        Done,    // OK: tự đóng sau AutoCloseMs
        Error,   // lỗi: giữ dialog để đọc/retry
    }

    public record Row(string Key, string Value);

    public class Spec
    {
        public string Title { get; set; } = "";
        public string Icon { get; set; } = "play";
        public List<Row> Rows { get; set; } = new();
        public string? Body { get; set; }
        public bool Danger { get; set; }
        public string Tone { get; set; } = "blue";
        public string ConfirmText { get; set; } = "OK";
        /// <summary>true = bắt đầu ngay, không hỏi xác nhận.</summary>
        public bool SkipConfirm { get; set; }
        public string? WorkingNote { get; set; }
        public string WorkingText { get; set; } = "";
        /// <summary>Tự đóng sau ms khi thành công (0 = chờ bấm).</summary>
        public int AutoCloseMs { get; set; } = 1500;
    }

    public record Result(bool Ok, string Title, string? Detail = null)
    {
        public static Result Success(string title, string? detail = null) => new(true, title, detail);
        public static Result Fail(string title, string? detail = null) => new(false, title, detail);
    }

    public record ToastItem(long Id, string Kind, string Title, string? Text);

    // Thông báo toàn cục (ok/err), giữ tối đa 4 cái.
    public List<ToastItem> Toasts { get; } = new();

    private Func<Task<Result>>? _action;
    private TaskCompletionSource<bool>? _tcs;
    private long _seq;

    public event Action? Changed;

    public Spec? Dialog { get; private set; }
    public Phase Current { get; private set; }
    public Result? Outcome { get; private set; }

    public Task<bool> Run(Spec spec, Func<Task<Result>> action)
    {
        // Hộp trước còn mở thì trả false cho bên đang chờ nó
        _tcs?.TrySetResult(false);

        Dialog = spec;
        _action = action;
        Outcome = null;
        Current = Phase.Confirm;
        // Continuations run asynchronously, so a caller awaiting Run resumes only after Close has
        // finished and Notify has fired, not inside TrySetResult.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var task = _tcs.Task;

        Notify();
        // Not awaited: ConfirmAsync turns action exceptions into a failed Result, and the caller
        // waits on the returned task instead.
        if (spec.SkipConfirm) _ = ConfirmAsync();
        return task;
    }

    /// <summary>overload cho action đồng bộ.</summary>
    public Task<bool> Run(Spec spec, Func<Result> action) =>
        Run(spec, () => Task.FromResult(action()));

    /// <summary>Xác nhận → Chạy → Done/Error.</summary>
    public async Task ConfirmAsync()
    {
        var spec = Dialog;
        // A second confirm while Working returns here, so the action runs once per Confirm phase.
        if (spec is null || _action is null || Current != Phase.Confirm) return;
        Current = Phase.Working;
        Notify();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        Result r;
        try { r = await _action(); } catch (Exception ex) { r = Result.Fail(L.T("Something went wrong", "Có lỗi xảy ra"), ex.Message); }

        // Thao tác quá nhanh: giữ trạng thái đang chạy tối thiểu 700ms.
        var left = 700 - (int)sw.ElapsedMilliseconds;
        // Example: an action that finishes in 200 ms waits another 500 ms, so the working state is
        // always visible for at least 700 ms.
        if (left > 0) await Task.Delay(left);

        // Hộp đã đóng hoặc bị thay trong lúc chờ thì bỏ kết quả
        if (!ReferenceEquals(Dialog, spec)) return;

        Outcome = r;
        Current = r.Ok ? Phase.Done : Phase.Error;
        Notify();

        if (r.Ok)
        {
            // Báo lại bằng toast rồi tự đóng hộp.
            Toast("ok", r.Title, r.Detail);
            if (spec.AutoCloseMs > 0)
            {
                await Task.Delay(spec.AutoCloseMs);
                // The dialog may have been closed or replaced during the delay; only a dialog that
                // is still this one and still Done is closed, with true.
                if (ReferenceEquals(Dialog, spec) && Current == Phase.Done) Close(true);
            }
        }
        // Error: giữ hộp để đọc/Thử lại
    }

    /// <summary>Chạy lại action sau lỗi.</summary>
    public Task RetryAsync()
    {
        if (Dialog is null || Current != Phase.Error) return Task.CompletedTask;
        // Retry reuses the same spec and action; resetting to Confirm lets ConfirmAsync's guard
        // pass.
        Current = Phase.Confirm;
        return ConfirmAsync();
    }

    /// <summary>Đóng hộp; không đóng được khi đang chạy.</summary>
    public void Cancel()
    {
        if (Dialog is null || Current == Phase.Working) return;
        // Closing after success reports true to the waiter; closing from Confirm or Error reports
        // false.
        Close(Current == Phase.Done);
    }

    private void Close(bool ok)
    {
        Dialog = null;
        _action = null;
        // Clear _tcs before completing it, so a Run started from the awaiting caller's
        // continuation keeps its own new source.
        var t = _tcs;
        _tcs = null;
        Notify();
        t?.TrySetResult(ok);
    }

    /// <summary>Thêm toast; tự gỡ sau 5s (lỗi: 9s).</summary>
    public void Toast(string kind, string title, string? text = null)
    {
        // Ids only grow, so Dismiss removes only this toast even when titles repeat.
        var item = new ToastItem(Interlocked.Increment(ref _seq), kind, title, text);
        Toasts.Add(item);
        while (Toasts.Count > 4) Toasts.RemoveAt(0);
        Notify();
        // If the toast was already dismissed or pushed out by the cap of four, the later Dismiss
        // removes nothing.
        _ = RemoveLater(item, kind == "err" ? 9000 : 5000);
    }

    public void Dismiss(long id)
    {
        if (Toasts.RemoveAll(t => t.Id == id) > 0) Notify();
    }

    private async Task RemoveLater(ToastItem item, int ms)
    {
        await Task.Delay(ms);
        Dismiss(item.Id);
    }

    private void Notify() => Changed?.Invoke();
}
