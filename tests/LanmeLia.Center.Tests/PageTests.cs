/*
 * Renders each Center page with bUnit against the services Harness.Pages registers, drives it with
 * clicks and form changes, and checks what reaches CenterRuntime, the config file on disk or the
 * stubs. Each test starts with Harness.Pages, which makes a fresh data folder and runtime, so
 * agents and settings from one test never reach the next. An action that opens a dialog is started
 * with page.InvokeAsync and not awaited; Harness.Confirm then polls UiFeedback, confirms a dialog
 * still in its confirm phase, and returns the outcome. Confirm returns as soon as an outcome
 * exists, so some tests call Cancel on UiFeedback before the next action that opens a dialog.
 */
using Bunit;
using LanmeLia.Center.Components;
using LanmeLia.Center.Components.Pages;
using LanmeLia.Center.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LanmeLia.Center.Tests;

public class PageTests
{
    [Fact]
    public void Overview_shows_the_fleet_and_each_agent()
    {
        // Harness.Pages runs NewData first, so the runtime starts on an empty folder and the agent
        // made next is the only one the page can list.
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // A successful full an hour ago; SaveAgent writes the added history back to the runtime
        // that the page reads from.
        a.History.Add(new JobRecord { JobId = 1, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now.AddHours(-1), Bytes = 2048 });
        rt.SaveAgent(a);
        // Written before rendering, so the overview must show log lines already in AppLog.
        AppLog.Info("overview line", "test");
        var page = ctx.Render<Overview>();
        Assert.Contains("Active Agents", page.Markup);
        Assert.Contains(a.Name, page.Markup);
        Assert.Contains("overview line", page.Markup);
    }

    [Fact]
    public void Agents_lists_agents_and_search_narrows_them()
    {
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        var (b, _) = Harness.Agent(rt, ConnectionMode.CenterCallsAgent, "http://127.0.0.1:1");
        var page = ctx.Render<Agents>();
        Assert.Contains(a.Name, page.Markup);
        Assert.Contains(b.Name, page.Markup);
        // The selector lists several markups for the search box and Find takes the first match;
        // typing b's name must drop a from the markup.
        page.Find("input[type=search], input.search, input.inp").Input(b.Name);
        Assert.DoesNotContain(a.Name, page.Markup);
        Assert.Contains(b.Name, page.Markup);
    }

    [Fact]
    public async Task AgentDetail_confirms_a_pairing_and_removes_the_agent()
    {
        using var ctx = Harness.Pages(out var rt);
        // confirmed: false leaves the pairing unconfirmed, so the page shows the confirm code and
        // the "codes match" button.
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter, confirmed: false);
        var page = ctx.Render<AgentDetail>(p => p.Add(x => x.Id, a.Id));
        Assert.Contains(a.ConfirmCode, page.Markup);
        // This click opens no dialog; the runtime record is confirmed straight after it.
        page.FindAll("button").First(b => b.TextContent.Contains("codes match")).Click();
        Assert.True(rt.GetAgent(a.Id)!.Confirmed);

        page.FindAll("button[role=tab]").First(b => b.TextContent.Contains("Connection")).Click();
        // Removing opens a confirmation dialog, so the click runs on the renderer's dispatcher
        // without being awaited; Confirm answers it and the agent must be gone afterwards.
        var removing = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Remove Agent")).Click());
        Assert.True((await Harness.Confirm(ctx)).Ok);
        Assert.Null(rt.GetAgent(a.Id));
    }

    [Fact]
    public async Task AgentDetail_plan_edit_signs_a_new_plan_and_run_now_queues_the_command()
    {
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // Plan version before the edit; signing a new plan must raise it.
        var before = a.Plan.Version;
        var page = ctx.Render<AgentDetail>(p => p.Add(x => x.Id, a.Id));
        page.FindAll("button[role=tab]").First(b => b.TextContent.Contains("What & when")).Click();
        // crm starts as DbMode.Skip in Harness.Agent, so ticking its box should switch it to All.
        page.Find("#db-crm").Change(true);
        // The page saves itself after a short pause.
        page.WaitForAssertion(() => Assert.True(rt.GetAgent(a.Id)!.Plan.Version > before), TimeSpan.FromSeconds(5));
        Assert.Equal(DbMode.All, rt.GetAgent(a.Id)!.Plan.Scope.Single(s => s.Name == "crm").Mode);

        // The text match is loose ("Run full now" or "Full"), and First takes the earliest
        // matching button in document order.
        var run = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Run full now") || b.TextContent.Contains("Full")).Click());
        var r = await Harness.Confirm(ctx);
        Assert.True(r.Ok, r.Detail);
        // The command lands in PendingCommands; the dialog title speaks of the Center receiving
        // it.
        Assert.Contains("full", rt.GetAgent(a.Id)!.PendingCommands);
        Assert.Equal("Command received by the Center", r.Title);
    }

    [Fact]
    public async Task AgentDetail_reprepare_and_fetch_back_say_why_they_cannot_run()
    {
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // Two successful fulls two days apart, each with its own Bytes and RawBytes, both within
        // the last 30 days.
        a.History.Add(new JobRecord { JobId = 1, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now.AddDays(-2), Bytes = 8, RawBytes = 800 });
        a.History.Add(new JobRecord { JobId = 2, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now, Bytes = 10, RawBytes = 1000 });
        rt.SaveAgent(a);
        var page = ctx.Render<AgentDetail>(p => p.Add(x => x.Id, a.Id));
        // Two fulls in 30 days draw the size line.
        Assert.Contains("Line chart of database size from 2 full backups", page.Markup);
        Assert.NotNull(page.Find("figure.chart polyline"));
        // Re-prepare is refused for this agent; the outcome title names the reason, and Cancel
        // closes that dialog before the next step.
        var t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Re-prepare")).Click());
        var r = await Harness.Confirm(ctx);
        Assert.Equal("Cannot re-prepare", r.Title);
        ctx.Services.GetRequiredService<Components.Ui.UiFeedback>().Cancel();

        // Fetching back needs an off-site copy.
        a.History[1].StoredPath = null;
        // Job 2 now has no StoredPath but an off-site timestamp.
        a.History[1].OffsiteAt = DateTime.Now;
        rt.SaveAgent(a);
        // Called directly with job id 3, which isn't in the history, FetchAsync returns exactly
        // this pair without throwing.
        Assert.Equal((false, "This backup has no off-site copy"), await ctx.Services.GetRequiredService<OffsiteService>().FetchAsync(a.Id, 3));
        // Awaited so the History tab has rendered before its Fetch back link is looked up.
        await page.InvokeAsync(() => page.FindAll("button[role=tab]").First(b => b.TextContent.Contains("History")).Click());
        t = page.InvokeAsync(() => page.FindAll("button.linkbtn").First(b => b.TextContent.Contains("Fetch back")).Click());
        r = await Harness.Confirm(ctx);
        Assert.Equal("Could not fetch", r.Title);
    }

    [Fact]
    public async Task AddAgent_shows_the_address_for_mode1_and_keeps_pairing_shut_without_a_licence()
    {
        using var ctx = Harness.Pages(out var rt);
        // Set on the runtime's config before rendering; the page must show it joined with the
        // Agent port.
        rt.Config.PublicAddress = "backup.example.lan";
        var page = ctx.Render<AddAgent>();
        Assert.Contains("backup.example.lan:" + rt.Config.AgentPort, page.Markup);
        // With the licence stub refusing, every primary button on the page is disabled.
        Assert.All(page.FindAll("button.primary"), b => Assert.True(b.HasAttribute("disabled")));
        // Mode 2 refuses every pairing while no slot is free, before calling the Agent.
        var (ok, msg, _) = await ctx.Services.GetRequiredService<PairingService>().PairWithAgentAsync("127.0.0.1:1", "ABCDEFGH");
        // The address is port 1 on loopback, but the refusal comes first, so the message names
        // slots rather than a connection error.
        Assert.False(ok);
        Assert.Contains("slots", msg);
    }

    [Fact]
    public async Task Files_run_now_queues_a_signed_run_command_for_the_set()
    {
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // The Files page lists sets from the agent's reported status, not from its plan.
        a.Status.FileSets = [new FileSetSummary { Id = "set1", Name = "Documents", Enabled = true, SourcePath = "/srv/docs" }];
        rt.SaveAgent(a);
        var page = ctx.Render<Files>();
        Assert.Contains("Documents", page.Markup);
        // Buttons are found by aria-label, which carries the set's name.
        var t = page.InvokeAsync(() => page.Find("button[aria-label='Run Documents now']").Click());
        Assert.True((await Harness.Confirm(ctx)).Ok);
        // FileCommands.Run builds the exact command string expected for set1.
        Assert.Contains(FileCommands.Run("set1"), rt.GetAgent(a.Id)!.PendingCommands);
        // Closes the run dialog before the cleanup form is opened.
        ctx.Services.GetRequiredService<Components.Ui.UiFeedback>().Cancel();

        // A cleanup preview goes out as a prune command signed with the Center's key.
        await page.InvokeAsync(() => page.Find("button[aria-label='Clean up Documents']").Click());
        // The first checkbox in document order on the cleanup form is ticked.
        await page.InvokeAsync(() => page.FindAll("input[type=checkbox]").First().Change(true));
        t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Dry run")).Click());
        Assert.True((await Harness.Confirm(ctx)).Ok);
        // Only the "files-prune:" prefix is checked; the rest of the command isn't inspected.
        Assert.Contains(rt.GetAgent(a.Id)!.PendingCommands, c => c.StartsWith("files-prune:"));
    }

    [Fact]
    public async Task Restore_queues_a_restore_of_the_chosen_point()
    {
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // Job 5 has a StoredPath and lists "shop", which makes it a point the page can restore.
        a.History.Add(new JobRecord { JobId = 5, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now, Bytes = 10, StoredPath = "/x.sbe", Databases = "shop" });
        rt.SaveAgent(a);
        // The page reads the agent from the query string, so navigation comes before rendering.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("restore?agent=" + a.Id);
        var page = ctx.Render<Restore>();
        var t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Start restore") || b.TextContent.Contains("Restore")).Click());
        Assert.True((await Harness.Confirm(ctx)).Ok);
        // One confirmed restore gives a Queued count of one.
        Assert.Equal(1, ctx.Services.GetRequiredService<RestoreService>().Queued);
    }

    [Fact]
    public void Protection_holds_lowering_changes_and_makes_kits_and_mirror_codes()
    {
        using var ctx = Harness.Pages(out var rt);
        var page = ctx.Render<Protection>();
        // Turning the waiting period off is itself held, and can be cancelled.
        page.Find("#delay input[type=checkbox]").Change(false);
        // Turning the delay off is a lowering change: the config keeps it on and a pending
        // "delay-off" change is recorded.
        Assert.True(rt.Config.Protect.DelayEnabled);
        Assert.Contains(rt.Config.Protect.Pending, c => c.Kind == "delay-off");
        page.FindAll("button").First(b => b.TextContent.Contains("Cancel this change")).Click();
        // Cancelling the held change leaves no pending changes.
        Assert.Empty(rt.Config.Protect.Pending);

        page.FindAll("button").First(b => b.TextContent.Contains("Create a pairing code")).Click();
        // Creating a pairing code leaves MirrorService holding a valid code.
        Assert.True(ctx.Services.GetRequiredService<MirrorService>().CodeValid);

        // #k1 and #k2 get the same password before the kit is created.
        page.Find("#k1").Change("a long kit password");
        page.Find("#k2").Change("a long kit password");
        page.FindAll("button").First(b => b.TextContent.Contains("Create the recovery kit")).Click();
        // WaitForElement because the download link appears only after kit creation finishes.
        var link = page.WaitForElement("a[href^='/recovery-kit/']").GetAttribute("href")!;
        // The ticket is the part of the href after "/recovery-kit/"; Api.KitTickets.Take must find
        // it.
        Assert.NotNull(Api.KitTickets.Take(link["/recovery-kit/".Length..]));
    }

    [Fact]
    public void Report_counts_each_database_in_scope()
    {
        using var ctx = Harness.Pages(out var rt);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // Only "shop" has a backup; crm is Skip in the plan.
        a.History.Add(new JobRecord { JobId = 1, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now, Databases = "shop" });
        rt.SaveAgent(a);
        var report = ctx.Render<Report>();
        Assert.Contains("shop", report.Markup);
        // Checks that no element's text is exactly "crm"; the word could still occur inside other
        // text.
        Assert.DoesNotContain(">crm<", report.Markup);
    }

    [Fact]
    public async Task Settings_saves_the_config_and_reports_db_and_telegram_test_failures()
    {
        using var ctx = Harness.Pages(out var rt);
        // Verification starts on so that unticking it later counts as lowering protection.
        rt.Config.Verify.Enabled = true;
        var page = ctx.Render<Settings>();
        page.Find("#nm").Change("renamed-center");
        // Shorter retention lowers protection: it waits out the delay instead.
        page.Find("#kf").Change("2");
        var t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Save")).Click());
        var r = await Harness.Confirm(ctx);
        Assert.True(r.Ok, r.Detail);
        // The rename is a plain change: saved at once and read back from the config file on disk.
        Assert.Equal("renamed-center", JsonStore.Load<CenterConfig>(CenterRuntime.ConfigPath).Name);
        // KeepFullDays stays at 7 while the shorter value 2 waits as a pending "keep-full" change.
        Assert.Equal(7, rt.Config.KeepFullDays);
        Assert.Contains(rt.Config.Protect.Pending, c => c.Kind == "keep-full" && c.Value == "2");
        // After a save, unticking daily verification on the form is held like any lowering change.
        await page.InvokeAsync(() => page.FindAll("input[type=checkbox]")[2].Change(false));
        Assert.True(rt.Config.Verify.Enabled);
        t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Save")).Click());
        Assert.True((await Harness.Confirm(ctx)).Ok);
        // Saving did not turn verification off; the change is held as "verify-off" instead.
        Assert.True(rt.Config.Verify.Enabled);
        Assert.Contains(rt.Config.Protect.Pending, c => c.Kind == "verify-off");

        // The #lp field gets a port just found free, with nothing listening, so the connection
        // test must fail.
        await page.InvokeAsync(() => page.Find("#lp").Change(Harness.FreePort().ToString()));
        t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Test connection")).Click());
        Assert.False((await Harness.Confirm(ctx)).Ok);
        ctx.Services.GetRequiredService<Components.Ui.UiFeedback>().Cancel();

        ctx.Services.GetRequiredService<Components.Ui.UiFeedback>().Cancel();

        // Telegram through its stand-in: the message arrives in the chat.
        await page.InvokeAsync(() => page.Find("#tt").Change("123456:test-token"));
        await page.InvokeAsync(() => page.Find("#tc").Change("4242"));
        t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Send test message")).Click());
        Assert.True((await Harness.Confirm(ctx)).Ok);
        // The stub keeps messages per chat id; the text starts with the center name saved earlier
        // in this test.
        var sent = await new HttpClient().GetStringAsync(Harness.Stubs + "/telegram/stub/messages?chat_id=4242");
        Assert.Contains("renamed-center: test message OK", sent);
    }

    [Fact]
    public async Task License_page_shows_the_servers_refusal_and_the_center_stays_locked()
    {
        using var ctx = Harness.Pages(out var rt);
        var page = ctx.Render<License>();
        // Starting a trial goes to the licence stub, which refuses it.
        var t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("trial")).Click());
        var r = await Harness.Confirm(ctx);
        Assert.False(r.Ok);
        // After the refusal LicenseService reports Expired and no token is stored.
        Assert.True(ctx.Services.GetRequiredService<LicenseService>().Expired);
        Assert.Equal("", rt.Config.License.Token);

        await page.InvokeAsync(() => page.Find("#lk").Change("LMC-TEST-KEY"));
        // Closes the trial dialog before Activate opens a new one.
        ctx.Services.GetRequiredService<Components.Ui.UiFeedback>().Cancel();
        t = page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Activate")).Click());
        Assert.False((await Harness.Confirm(ctx)).Ok);
        // A refused activation leaves the key empty, so the typed key isn't kept.
        Assert.Equal("", rt.Config.License.Key);
    }

    [Fact]
    public void Language_picker_switches_the_ui_and_saves_it()
    {
        using var ctx = Harness.Pages(out var rt);
        var picker = ctx.Render<LanguagePicker>();
        // Choosing "vi" switches L's process-wide language and writes it to the config file.
        picker.Find("select").Change("vi");
        Assert.Equal("vi", L.Lang);
        Assert.Equal("vi", JsonStore.Load<CenterConfig>(CenterRuntime.ConfigPath).Language);
        // L is shared by the whole process, so English is restored for the tests that follow.
        L.Set("en");
    }

    [Fact]
    public void Log_shows_new_lines_and_ask_ai_points_to_it()
    {
        using var ctx = Harness.Pages(out _);
        var log = ctx.Render<Log>();
        // Written after the page rendered, so WaitForAssertion waits for the page to pick up the
        // new line.
        AppLog.Warn("a fresh warning", "test");
        log.WaitForAssertion(() => Assert.Contains("a fresh warning", log.Markup));
        var ai = ctx.Render<AskAi>();
        // AskAi must link to the log page through the relative href "log".
        Assert.NotNull(ai.Find("a[href='log']"));
    }
}
