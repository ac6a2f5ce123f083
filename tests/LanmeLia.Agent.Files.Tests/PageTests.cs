using Bunit;
using LanmeLia.Agent.Components.Pages;
using LanmeLia.Agent.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Files.Tests;

/// <summary>The /files page ("Copy file") as a person uses it.</summary>
[Collection("files")]
public class PageTests(FilesHost host)
{
    [Fact]
    public async Task Copy_file_page_registers_then_creates_a_folder_set_that_runs()
    {
        // Signed out and unregistered, so the page shows its Register step.
        if (host.Rt.Config.CloudSignedIn) await host.Files.LogoutAsync();
        host.Rt.Config.UsageEmail = "";
        host.Rt.Config.UsageConsentAt = null;
        using var ctx = new BunitContext();
        // In loose mode, JS calls the page makes get default answers instead of failing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSingleton(host.Rt);
        ctx.Services.AddSingleton(host.Files);
        ctx.Services.AddSingleton(host.Factory.Services.GetRequiredService<UsageService>());
        var page = ctx.Render<CopyFiles>();
        // This clicks the first button whose text contains the given words.
        void Click(string text) => page.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

        page.Find("input[type=email]").Change("me@example.com");
        Click("Register");
        Assert.True(host.Rt.Config.UsageRegistered);

        var src = host.Source();
        var dest = host.Dir("dest");
        Click("Choose folders");
        page.Find("form.fp-goto input").Change(src);
        page.Find("form.fp-goto").Submit();
        Click("Select this whole folder");
        Click("Use these folders");
        page.Find("input[placeholder^='/mnt/backup']").Change(dest);
        Click("Start copying");

        // The set is named after the source folder.
        var set = host.Rt.Config.FileSets.Single(s => s.SourcePath == src);
        Assert.Equal((Path.GetFileName(src), dest), (set.Name, set.Store.Path));
        await AgentHost.Until(() => File.Exists(Path.Combine(dest, "docs", "b.txt")), 30, "the first copy");
        // WaitForAssertion is needed because the table is rendered again after the run, not at
        // once.
        page.WaitForAssertion(() => Assert.Contains(set.Name, page.Find("table").TextContent));
    }
}
