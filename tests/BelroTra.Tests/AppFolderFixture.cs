using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

/// <summary>
/// AppFolder can be created once per process: this fixture does it for every test class of the
/// collection, under a unique name, and removes both folders afterwards.
/// </summary>
public sealed class AppFolderFixture : IDisposable
{
    public AppFolderFixture()
    {
        Assert.Null(AppFolder.Create("BelroTra.Tests." + Guid.NewGuid().ToString("N")));
    }

    public void Dispose()
    {
        Directory.Delete(AppFolder.GetPath(includePersonal: true), recursive: true);
        var appFolder = AppFolder.GetInfo(includePersonal: false);
        appFolder.Delete(recursive: true);
        // The company folder above it, when the tests made it.
        if (appFolder.Parent is { } company && !company.EnumerateFileSystemInfos().Any())
            company.Delete();
    }
}

[CollectionDefinition(Name)]
public sealed class AppFolderCollection : ICollectionFixture<AppFolderFixture>
{
    public const string Name = "AppFolder";
}
