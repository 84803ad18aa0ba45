using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

[Collection(AppFolderCollection.Name)]
public class AppFolderPathTests
{
    [Fact]
    public void MakeAbsoluteWithCheckExistsFindsARelativePathInTheOtherFolder()
    {
        string appOnly = Path.Join(AppFolder.GetPath(includePersonal: false), "app-only.txt");
        File.WriteAllText(appOnly, "");

        // The personal folder is preferred, so a file only in the app folder is found there, and
        // a missing one stays in the personal folder.
        Assert.Equal(appOnly, AppFolderPath.MakeAbsolute(@".\app-only.txt", checkExists: true));
        Assert.Equal(AppFolder.JoinPath("app-only.txt"), AppFolderPath.MakeAbsolute(@".\app-only.txt"));
        Assert.Equal(AppFolder.JoinPath("missing.txt"), AppFolderPath.MakeAbsolute(@".\missing.txt", checkExists: true));
        // A relative form stored for that file rebuilds the same file.
        Assert.Equal(appOnly, new AppFolderPath(@".\app-only.txt").AbsolutePath);
    }
}
