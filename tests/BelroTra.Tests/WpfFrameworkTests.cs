using WpfFramework.Mvvm.Collections;
using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

public class ObservableListTests
{
    [Fact]
    public void ListAndReadOnlyViewReadThroughIObservableReadOnlyList()
    {
        var list = new NotifyingList<string> { "a", "b" };
        IObservableReadOnlyList<string> master = list;
        IObservableReadOnlyList<string> view = new ObservableList<string>(list);

        list.Add("c");

        Assert.Equal((3, "c"), (master.Count, master[2]));
        Assert.Equal((3, "c"), (view.Count, view[2]));
    }
}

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
    }
}
