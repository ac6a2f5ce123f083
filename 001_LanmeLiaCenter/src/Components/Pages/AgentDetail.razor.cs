using Microsoft.AspNetCore.Components;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

/// <summary>
/// One Agent's whole world: what it looks like today (hero status), one control
/// for what to back up, and the history. Everything else is supporting detail.
/// </summary>
[Route("/agents/{Id}")]
public partial class AgentDetail : LiveComponent
{
	[Inject]
	private OffsiteService Offsite { get; set; } = null!;

	[Inject]
	private UiFeedback Ui { get; set; } = null!;

	[Inject]
	private NavigationManager Nav { get; set; } = null!;

	[Inject]
	private PrepareService Prepare { get; set; } = null!;

	[Inject]
	private PullService Pull { get; set; } = null!;

	[Parameter] public string Id { get; set; } = "";

	/// <summary>The ladder the incremental setting offers (minutes; 0 = off).</summary>
	private static readonly int[] IncSteps = [0, 1, 5, 10, 15, 30, 60, 120, 240];

	private List<DbSelection> draftScope = [];
	private string fullAt = "02:00";
	private string compression = "Fastest";
	private int incEvery = 30;
	private bool enabled = true;
	private string tab = "overview";

	// --- live save (Adobe Lightroom way) ------------------------------------
	// Every change waits a second of quiet, is written to disk, signed, and
	// delivered to the Agent on its own: no Save button, no page jump.
	private bool dirty;
	private int loadedScopeCount = -1;
	private string loadedScopeKey = "";
	private string? expanded;
	private bool tabChosen;
	private CancellationTokenSource? saveCts;
	private bool saving;
	private string? saveError;

	/// <summary>The full scope + common schedule, for Undo.</summary>
	private class PlanSnapshot
	{
		public List<DbSelection> Scope { get; set; } = [];
		public Schedule Schedule { get; set; } = new();
		public string Compression { get; set; } = "Fastest";
	}

	private string? undoJson;
	private DateTime undoUntil;

	// --- per-database scheduling (R5) ---------------------------------------
	// The state box of a database checkbox leaves its keyed frame behind when the
	// component disappears.  This counter puts every mounted box on a fresh key,
	// so the browser shows exactly the value we render.
	private int rev;

	private AgentRecord? A => Rt.GetAgent(Id);

	protected override void OnParametersSet()
	{
		LoadDraft();

		// Open the tab that suits what we know. An Agent with nothing chosen is
		// at Settings, and the tab opens itself; one we know is configured opens
		// at Overview.
		if (tabChosen)
		{
			return;
		}

		AgentRecord? agent = A;
		if (agent is null)
		{
			return;
		}

		// The tab is chosen only once per page instance, so later updates never move the user off
		// the tab they are on.
		tab = AgentView.HasScope(agent) ? "overview" : "settings";
		tabChosen = true;
	}

	/// <summary>
	/// The Settings box used to be a point-in-time copy taken when the page
	/// opened.  A scope that arrived afterwards is now stretched over the page:
	/// the names the Agent reports, whole in every state.
	/// </summary>
	protected override void OnAfterRender(bool firstRender)
	{
		AgentRecord? agent = A;
		if (agent is null || ScopeKey(agent.Plan.Scope) == loadedScopeKey)
		{
			return;
		}

		if (dirty)
		{
			// Keep the user's unsaved time and compression; adopt the freshly
			// reported databases and per-database modes underneath them.
			SyncDraftNames(agent);
		}
		else
		{
			LoadDraft();
		}

		// This render runs OnAfterRender again. It stops there because LoadDraft and
		// SyncDraftNames both update loadedScopeKey, so the keys now match.
		StateHasChanged();
	}

	/// <summary>
	/// The key depends on order, so the same databases reported in a new order also count as a
	/// change and resync the draft.
	/// </summary>
	private static string ScopeKey(List<DbSelection> scope) =>
		string.Join("|", scope.Select(s => s.Name));

	private void SyncDraftNames(AgentRecord a)
	{
		List<DbSelection> synced = [];
		foreach (DbSelection s in a.Plan.Scope)
		{
			synced.Add(
				draftScope.FirstOrDefault(d => d.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase))
				// Copy, never alias: tables tick without touching the plan.
				?? JsonStore.Deserialize<DbSelection>(JsonStore.Serialize(s))!);
		}

		draftScope = synced;
		loadedScopeCount = a.Plan.Scope.Count;
		loadedScopeKey = ScopeKey(a.Plan.Scope);
	}

	private void LoadDraft()
	{
		AgentRecord? a = A;
		if (a is null)
		{
			return;
		}

		// Copy, never alias: the draft is edited while the Agent's own plan must
		// stay untouched until Save / Apply.
		draftScope = JsonStore.Deserialize<List<DbSelection>>(JsonStore.Serialize(a.Plan.Scope)) ?? [];
		loadedScopeCount = a.Plan.Scope.Count;
		loadedScopeKey = ScopeKey(a.Plan.Scope);
		fullAt = a.Plan.Schedule.FullAt;
		incEvery = a.Plan.Schedule.IncrementalEveryMinutes;
		enabled = a.Plan.Schedule.Enabled;
		compression = a.Plan.Compression;
		dirty = false;
	}

	private static IEnumerable<int> IncChoices(int current) =>
		IncSteps.Contains(current) ? IncSteps : IncSteps.Append(current).OrderBy(x => x);

	/// <summary>
	/// Whole hours show in hours and anything else in minutes. Example: 90 gives "every 90 min",
	/// 120 gives "every 2 h", and 0 or less gives off.
	/// </summary>
	private static string IncText(int m) => m switch
	{
		> 0 and >= 60 when m % 60 != 0 => L.F("every {0} min", "mỗi {0} phút", m),
		>= 60 => L.F("every {0} h", "mỗi {0} giờ", m / 60),
		> 0 => L.F("every {0} min", "mỗi {0} phút", m),
		_ => L.T("off — full backups only", "tắt — chỉ chạy bản full"),
	};

	/// <summary>"full 02:00" or "full 02:00, incremental every 30 min".</summary>
	private static string ScheduleShort(string full, int inc) =>
		inc <= 0
			? L.F("full at {0}", "full {0}", full)
			: L.F("full at {0}, incremental {1}", "full {0}, incremental {1}", full, IncText(inc));

	private void Touch()
	{
		dirty = true;
		saveError = null;
		saveCts?.Cancel();
		// Each edit cancels the previous timer and starts its own, so only the last edit in a
		// burst reaches SaveNowAsync. The continuation checks its own token, never the shared
		// field.
		CancellationTokenSource mine = saveCts = new CancellationTokenSource();

		// Debounce: the user is typing "0300" one character at a time.
		_ = Task.Delay(900, mine.Token).ContinueWith(t =>
		{
			// ContinueWith also runs after a cancelled delay, so the cancel has to be tested here.
			// Without it every keystroke would save.
			if (!t.IsCanceled)
			{
				// The continuation runs on the thread pool; InvokeAsync moves the save back onto
				// the component's dispatcher, where state and rendering may be touched.
				_ = InvokeAsync(SaveNowAsync);
			}
		}, TaskScheduler.Default);
	}

	/// <summary>A time input hands us "02:00", "02:00:00" or even "2:00" — keep it HH:mm or refuse it.</summary>
	private static string? Hm(object? value)
	{
		string? s = value?.ToString()?.Trim();
		if (s is null || s.Length < 4)
		{
			return null;
		}

		// "HH:mm:ss" → "HH:mm"; anything else must already be a valid wall-clock time.
		return s.Length > 5 && Util.ParseHm(s[..5]) is not null ? s[..5] : s;
	}

	private void SetCommonTime(ChangeEventArgs e)
	{
		fullAt = Hm(e.Value) ?? fullAt;
		Touch();
	}

	private void SetTime(Schedule own, ChangeEventArgs e)
	{
		own.FullAt = Hm(e.Value) ?? own.FullAt;
		Touch();
	}

	private void SetEvery(Schedule own, ChangeEventArgs e)
	{
		if (int.TryParse(e.Value?.ToString(), out int m))
		{
			// A negative value becomes 0, which turns incremental backups off. Unparsable input
			// keeps the old value but still counts as an edit.
			own.IncrementalEveryMinutes = Math.Max(0, m);
		}

		Touch();
	}

	/// <summary>Dropdown value → per-database schedule.</summary>
	private void SetOwnFrom(DbSelection s, ChangeEventArgs e)
	{
		SetOwn(s, e.Value?.ToString() == "own");
	}

	/// <summary>
	/// Give one database its own schedule, or remove it. Leaving a setting in the
	/// plan but out of use is how plans turn into folklore; the scheduler object
	/// itself, not a private copy, decides what runs.
	/// </summary>
	private void SetOwn(DbSelection s, bool own)
	{
		// Choosing "own" again keeps a schedule that already exists. A new one starts as a copy of
		// the common schedule.
		s.OwnSchedule = own
			? s.OwnSchedule ?? new Schedule { FullAt = fullAt.Trim(), IncrementalEveryMinutes = Math.Max(0, incEvery) }
			: null;
		Touch();
	}

	/// <summary>
	/// The cached Agent may not be current, so we save onto the version we
	/// just loaded — never a rebuilt object of our own.
	/// </summary>
	private void SetRisk(string db, ChangeEventArgs e)
	{
		// Risk levels are saved straight away, outside the debounce, the plan and its signature.
		// Undo does not revert them.
		AgentRecord? a = Rt.GetAgent(Id);
		if (a is null || !int.TryParse(e.Value?.ToString(), out int v))
		{
			return;
		}

		v = Math.Clamp(v, 0, 5);
		int before = DataRisk.Level(a, db);
		// An unchanged level writes nothing, so the audit log only gets real changes.
		if (v == before)
		{
			return;
		}

		// Level 0 means "not classified" and is stored as no entry at all.
		if (v == 0)
		{
			a.RiskLevels.Remove(db);
		}
		else
		{
			a.RiskLevels[db] = v;
		}

		Rt.SaveAgent(a);
		Audit.Write("risk-level", $"{a.Name} · {db}: {before} → {v}");
	}

	/// <summary>
	/// Taking a database OUT of the plan stops backing it up from now on — so
	/// say so first. (R7: a silent revert on reload would not tell them this.)
	/// </summary>
	private async Task ToggleDbAsync(DbSelection s, bool on)
	{
		if (on)
		{
			s.Mode = DbMode.All;
			Touch();
			return;
		}

		AgentRecord? a = A;
		// A database is only confirmed out if the saved plan backs it up today. One ticked only in
		// the draft is unticked without asking.
		bool leaving = a is not null
			&& a.Plan.Scope.Any(x => x.Name == s.Name && x.Mode != DbMode.Skip);

		if (!leaving)
		{
			s.Mode = DbMode.Skip;
			Touch();
			return;
		}

		bool confirmed = await Ui.Run(new UiFeedback.Spec
		{
			Title = L.F("Stop backing up {0}?", "Ngừng backup {0}?", s.Name),
			Body = L.T(
				"From now on this database is no longer backed up. Backups already received are kept according to the retention settings.",
				"Từ giờ CSDL này không được backup nữa. Các bản đã nhận vẫn được giữ theo chính sách lưu trữ."),
			Icon = "warning",
			Danger = true,
			ConfirmText = L.T("Stop backing up", "Ngừng backup"),
			WorkingText = L.T("Saving…", "Đang lưu…"),
			AutoCloseMs = 700,
		}, () => UiFeedback.Result.Success(L.F("{0} is no longer backed up", "Đã ngừng backup {0}", s.Name), null));

		if (!confirmed)
		{
			// On cancel the mode is unchanged, but the browser already shows the box unticked. A
			// new key re-mounts it so it shows ticked again.
			rev++;
			StateHasChanged();
			return;
		}

		s.Mode = DbMode.Skip;
		Touch();
	}

	private static string Snapshot(AgentRecord a) => JsonStore.Serialize(new PlanSnapshot
	{
		Scope = a.Plan.Scope,
		Schedule = a.Plan.Schedule,
		Compression = a.Plan.Compression,
	});

	/// <summary>Only this stops a bad edit from reaching the Agent — a version the Agent refuses is a plan that never takes and never says why.</summary>
	private string? Validate()
	{
		if (Util.ParseHm(fullAt) is null)
		{
			return L.T("the full backup time of the common schedule must be HH:mm, e.g. 02:00", "giờ full của lịch chung phải dạng HH:mm, ví dụ 02:00");
		}

		// Only included databases with their own schedule are checked. An excluded database may
		// keep an unparsable time.
		foreach (DbSelection s in draftScope.Where(x => x.Mode != DbMode.Skip && x.OwnSchedule is not null))
		{
			if (Util.ParseHm(s.OwnSchedule!.FullAt) is null)
			{
				return L.F("the full backup time of {0} must be HH:mm, e.g. 02:00", "giờ full của {0} phải dạng HH:mm, ví dụ 02:00", s.Name);
			}
		}

		return null;
	}

	private void ApplyDraft(AgentRecord a)
	{
		// The draft is first reshaped to the Agent's current database list. Databases dropped
		// since the page loaded are not written back, and new ones arrive with the plan's
		// settings.
		SyncDraftNames(a);
		// The plan gets its own copy, so later edits to the draft do not change the signed plan.
		a.Plan.Scope = JsonStore.Deserialize<List<DbSelection>>(JsonStore.Serialize(draftScope)) ?? [];
		// Schedule.Enabled rides this switch: off pauses EVERY schedule this Agent runs.
		a.Plan.Schedule = new Schedule
		{
			FullAt = fullAt.Trim(),
			IncrementalEveryMinutes = Math.Max(0, incEvery),
			Enabled = enabled,
		};
		a.Plan.Compression = compression;
		Rt.SignPlan(a); // bumps the version — the Agent adopts it at the next sync
		loadedScopeCount = a.Plan.Scope.Count;
		loadedScopeKey = ScopeKey(a.Plan.Scope);
		dirty = false;
	}

	/// <summary>The live save: validate → remember the previous plan → sign → hand it to the Agent now.</summary>
	private async Task SaveNowAsync()
	{
		AgentRecord? a = A;
		if (a is null || !dirty)
		{
			return;
		}

		string? bad = Validate();
		if (bad is not null)
		{
			saveError = bad;
			StateHasChanged();
			return;
		}

		string before = Snapshot(a);
		saving = true;
		saveError = null;

		// Only remember the ORIGINAL plan — rapid edits keep Undo pointing at the
		// last saved state, not at an intermediate one.
		if (undoJson is null || DateTime.Now >= undoUntil)
		{
			undoJson = before;
		}

		undoUntil = DateTime.Now.AddSeconds(15);

		ApplyDraft(a);
		StateHasChanged();

		try
		{
			await Pull.SyncNowAsync(a.Id);
		}
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			// Saved locally and signed; the Agent adopts it at its next check-in.
		}

		saving = false;
		StateHasChanged();

		// The Undo offer disappears after 15 seconds even with no other activity.
		_ = Task.Delay(15500).ContinueWith(_ => InvokeAsync(StateHasChanged), TaskScheduler.Default);
	}

	private async Task UndoAsync()
	{
		AgentRecord? a = A;
		if (a is null || undoJson is null)
		{
			return;
		}

		PlanSnapshot? snap = JsonStore.Deserialize<PlanSnapshot>(undoJson);
		// The snapshot is cleared before it is used, so Undo works once and cannot be repeated or
		// redone.
		undoJson = null;
		if (snap is null)
		{
			return;
		}

		draftScope = snap.Scope;
		fullAt = snap.Schedule.FullAt;
		incEvery = snap.Schedule.IncrementalEveryMinutes;
		enabled = snap.Schedule.Enabled;
		compression = snap.Compression;
		saving = true;
		// A new key re-mounts every database checkbox, so the browser shows the restored ticks.
		rev++;
		ApplyDraft(a); // sign again (new version) so the Agent reverts too
		// ApplyDraft has written the snapshot into the plan. LoadDraft then re-copies it into the
		// draft and clears dirty, so the restored plan is not saved again.
		LoadDraft();
		StateHasChanged();

		try
		{
			await Pull.SyncNowAsync(a.Id);
		}
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			// Reverted here first; unreachable Agents adopt the new version at check-in.
		}

		saving = false;
		Ui.Toast("ok", L.T("Change undone", "Đã hoàn tác"),
			L.T("The previous plan is back in effect.", "Kế hoạch trước đó đã có hiệu lực trở lại."));
	}

	public override void Dispose()
	{
		// The pending timer is stopped so no save runs after the component is gone.
		saveCts?.Cancel();

		// Page left before the debounce fired: the edit is already in the local
		// draft, so sign it now instead of silently dropping it.
		if (dirty && A is { } a && Validate() is null)
		{
			try
			{
				ApplyDraft(a);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				// Nothing more we can do here; the draft is lost.
			}
		}

		base.Dispose();
	}

	private async Task RunNow(string kind)
	{
		AgentRecord? a = A;
		if (a is null)
		{
			return;
		}

		if (!AgentView.HasScope(a))
		{
			// Backing up "nothing" is never an Incremental — do not offer the
			// command until the Center knows what is worth protecting.
			Ui.Toast("warn", L.T("Choose databases first", "Cần chọn CSDL trước"),
				L.T("Tick the databases to back up and save the plan.", "Đánh dấu CSDL cần backup rồi lưu kế hoạch."));
			tab = "settings";
			return;
		}

		// The confirmation states what is ABOUT to happen, not what may happen:
		// the command only reaches the Agent at its next check-in.
		string what = kind == "full" ? "Full" : "Incremental";
		await Ui.Run(new UiFeedback.Spec
		{
			Title = L.F("Run a {0} backup now?", "Chạy backup {0} ngay?", what),
			Body = kind == "full"
				? L.T(
					"Copies the whole database. The database server keeps working normally while it runs.",
					"Sao chép toàn bộ CSDL. Máy chủ CSDL vẫn hoạt động bình thường trong lúc chạy.")
				: L.T(
					"Copies only what changed since the last backup — usually takes seconds.",
					"Chỉ sao chép phần thay đổi từ bản gần nhất — thường chỉ vài giây."),
			ConfirmText = L.T("Run now", "Chạy ngay"),
			WorkingText = L.T("Sending the command to the Agent…", "Đang gửi lệnh tới Agent…"),
			Rows =
			{
				new UiFeedback.Row("Agent", a.Name),
				new UiFeedback.Row(L.T("Type", "Loại"), what),
				new UiFeedback.Row(L.T("Databases", "CSDL"), string.Join(", ", a.Plan.Scope.Where(s => s.Mode != DbMode.Skip && s.Name != "mysql").Select(s => s.Name))),
				new UiFeedback.Row(L.T("Last contact", "Liên lạc gần nhất"), Fmt.Ago(a.LastSeen)),
			},
		}, async () =>
		{
			// The command is queued once, however often the button is pressed.
			if (!a.PendingCommands.Contains(kind))
			{
				a.PendingCommands.Add(kind);
			}

			Rt.SaveAgent(a);

			try
			{
				// Push mode: deliver it NOW and find out for certain. This is a
				// deliberate user action, never on the Overview refresh loop.
				await Pull.SyncNowAsync(a.Id);
			}
			catch (Exception e)
			{
				// Any failure is reported, but the command stays queued in the saved record.
				return UiFeedback.Result.Fail(L.T("Command queued, but the Agent could not be reached", "Đã xếp lệnh nhưng chưa gọi được Agent"), e.Message);
			}

			// If the command is still queued after the push, it waits for the next check-in.
			// Otherwise the Agent is taken to have received it.
			return a.PendingCommands.Contains(kind)
				? UiFeedback.Result.Success(L.T("Command received by the Center", "Center đã nhận lệnh"),
					L.T("The Agent starts it at its next check-in (within 1 minute). Progress shows at the top of this page.", "Agent sẽ bắt đầu ở lần liên lạc kế tiếp (trong 1 phút). Tiến độ hiện ở đầu trang này."))
				: UiFeedback.Result.Success(L.T("The Agent received the command", "Agent đã nhận lệnh"),
					L.T("The backup is starting — watch the progress at the top of this page.", "Backup đang bắt đầu — theo dõi tiến độ ở đầu trang."));
		});
	}

	/// <summary>Rebuild the restorable copy from the latest full + everything after it.</summary>
	private async Task Reprepare()
	{
		if (A is null)
		{
			return;
		}

		await Ui.Run(new UiFeedback.Spec
		{
			Title = L.T("Re-prepare from the latest full?", "Prepare lại từ bản full gần nhất?"),
			Body = L.T(
				"The Center rebuilds the restorable copy from the latest full backup and every backup after it. Use this if a restore failed or files were changed by hand.",
				"Center dựng lại bản sẵn sàng khôi phục từ bản full gần nhất và các bản sau nó. Dùng khi khôi phục bị lỗi hoặc tệp bị sửa tay."),
			Icon = "refresh",
			ConfirmText = L.T("Re-prepare", "Prepare lại"),
			WorkingText = L.T("Queuing the job…", "Đang xếp hàng công việc…"),
		}, () => Prepare.EnqueueLatestChain(Id)
			? UiFeedback.Result.Success(L.T("Re-prepare queued", "Đã xếp hàng prepare lại"),
				L.T("Progress shows in the status panel.", "Tiến độ hiện ở khung trạng thái."))
			: UiFeedback.Result.Fail(L.T("Cannot re-prepare", "Không prepare lại được"),
				L.T("No full backup left on disk.", "Không còn bản full nào trên đĩa.")));
	}

	/// <summary>Put one backup's files back into <c>received/</c> from the off-site copy.</summary>
	private Task Fetch(int jobId) => Ui.Run(new UiFeedback.Spec
	{
		SkipConfirm = true,
		Icon = "download",
		AutoCloseMs = 1500,
		WorkingText = L.F("Fetching backup #{0} from the off-site store…", "Đang lấy bản #{0} từ kho ngoài…", jobId),
	}, async () =>
	{
		(bool ok, string message) = await Offsite.FetchAsync(Id, jobId);
		return ok
			? UiFeedback.Result.Success(L.F("Backup #{0} is back on the Center", "Bản #{0} đã về lại Center", jobId), null)
			: UiFeedback.Result.Fail(L.T("Could not fetch", "Không lấy về được"), message);
	});

	/// <summary>Put the whole restorable chain — full + everything after it — back onto the Center.</summary>
	private Task FetchLatest() => Ui.Run(new UiFeedback.Spec
	{
		SkipConfirm = true,
		Icon = "download",
		AutoCloseMs = 0,
		WorkingText = L.T(
			"Fetching the latest full backup and what follows it…",
			"Đang lấy bản full gần nhất và các bản sau nó…"),
	}, async () =>
	{
		(int got, string message) = await Offsite.FetchLatestAsync(Id);
		// Any message counts as a failure, even when some backups were already fetched.
		if (message.Length > 0)
		{
			return UiFeedback.Result.Fail(L.T("Stopped part-way", "Dừng giữa chừng"), message);
		}

		if (got > 0)
		{
			// Prepare runs only when something new arrived. Its result is not checked here.
			Prepare.EnqueueLatestChain(Id);
		}

		return UiFeedback.Result.Success(
			L.F("{0} backup(s) fetched", "Đã lấy về {0} bản", got),
			got > 0 ? L.T("They are being prepared for restore.", "Đang prepare để sẵn sàng khôi phục.") : null);
	});

	private async Task Remove()
	{
		AgentRecord? a = A;
		if (a is null)
		{
			return;
		}

		bool removed = await Ui.Run(new UiFeedback.Spec
		{
			Title = L.F("Remove {0} from this Center?", "Gỡ {0} khỏi Center này?", a.Name),
			Body = L.T("The Agent stops sending backups here and frees one license slot. Backups already received stay on disk.", "Agent ngừng gửi backup về đây và trả lại một suất giấy phép. Các bản đã nhận vẫn giữ trên đĩa."),
			Icon = "trash",
			Danger = true,
			ConfirmText = L.T("Remove Agent", "Gỡ Agent"),
			WorkingText = L.T("Removing…", "Đang gỡ…"),
			AutoCloseMs = 1100,
			Rows =
			{
				new UiFeedback.Row("Agent", a.Name),
				new UiFeedback.Row(L.T("Stored backups", "Bản đã lưu"), Util.FormatBytes(AgentView.StoredBytes(a))),
			},
		}, () =>
		{
			Rt.RemoveAgent(Id);
			AppLog.Warn(L.F("Removed Agent {0} from the Center", "Gỡ Agent {0} khỏi Center", Id), "pair");
			return UiFeedback.Result.Success(L.F("{0} removed", "Đã gỡ {0}", a.Name), null);
		});

		if (removed)
		{
			// Once the Agent is removed, A is null, so the page leaves instead of showing "not
			// found".
			Nav.NavigateTo("agents");
		}
	}
}
