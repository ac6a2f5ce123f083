using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Tests;

/// <summary>
/// Gives the whole run its own data root before anything reads DataPaths (Secret keeps
/// machine.key there), and runs the classes one after another: L and AppLog are process-wide.
/// </summary>
public sealed class DataFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("lanmelia-tests-").FullName;

    public DataFixture()
    {
        Environment.SetEnvironmentVariable("LANMELIA_DATA", Root);
        DataPaths.Init("tests");
    }

    /// <summary>A fresh folder below the run's root.</summary>
    public string NewDir(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>A new machine identity, stored (protected) under the run's root.</summary>
    public NodeIdentity NewIdentity() => NodeIdentity.LoadOrCreate(Path.Combine(NewDir("id"), "identity.json"));

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

[CollectionDefinition("core")]
public sealed class CoreCollection : ICollectionFixture<DataFixture> { }
