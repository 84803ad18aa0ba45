/*
 * Covers the name rules and unique naming of SolutionSupport, the record list of SolutionStatus,
 * and how SolutionInfo turns a relative location into a solution file and opens it. The
 * SolutionInfo tests write under the app folders, so they join the AppFolderCollection collection
 * like the other tests that use those folders.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

public class SolutionSupportTests
{
    [Fact]
    public void NamesAreValidatedAndMatchedWithoutCase()
    {
        // Inner spaces, dots and hyphens are allowed; an empty name, edge spaces, a tab, a quote
        // and either slash are not.
        Assert.True(SolutionSupport.ValidateName("Amp 2.Zone-A"));
        foreach (var bad in new[] { "", " Amp", "Amp ", "A\tB", "Say \"hi\"", @"A\B", "A/B" })
            Assert.False(SolutionSupport.ValidateName(bad), bad);
        // Matching ignores case but needs the whole name.
        Assert.True(SolutionSupport.NameMatch("amp", new FakeNode("AMP")));
        Assert.False(SolutionSupport.NameMatch("amp2", new FakeNode("AMP")));
    }

    [Fact]
    public void UniqueNamesTakeTheNextFreeNumber()
    {
        ISupportName[] siblings = [new FakeNode("Page"), new FakeNode("page 2"), new FakeNode("Page 3")];
        Assert.Equal("Timer", SolutionSupport.GetUniqueName("Timer", siblings));
        // Siblings match without case, so Page, page 2 and Page 3 all count and the next number is
        // 4. A numbered input such as Page 2 is reduced to its base first, and the base keeps the
        // caller's case (page 4).
        Assert.Equal("Page 4", SolutionSupport.GetUniqueName("Page", siblings));
        Assert.Equal("Page 4", SolutionSupport.GetUniqueName("Page 2", siblings));
        Assert.Equal("page 4", SolutionSupport.GetUniqueName("page 3", siblings));
        // The predicate overload asks whether a candidate is free; Key is refused, so Key 2 is
        // returned.
        Assert.Equal("Key 2", SolutionSupport.GetUniqueName("Key", s => !s.SequenceEqual("Key")));
    }

    [Fact]
    public void AGlobalReferenceSplitsBackIntoItsNames()
    {
        var volume = new FakeElement(new FakeNode("Amp"), "Main/Volume");
        // The global name joins node and element names with a dot and keeps the slash inside the
        // element name.
        Assert.Equal("Amp.Main/Volume", volume.GetGlobalName());
        var globalRef = SolutionSupport.GetGlobalRef((IProperty)volume);
        Assert.True(SolutionSupport.DeconstructGlobalRef(globalRef, out var node, out var element));
        Assert.Equal(("Amp", "Main/Volume"), (node, element));
        // Inputs lacking a node, an element or both fail, and the node out value is then null.
        foreach (var bad in new[] { "Amp", "/Volume", "Amp/", "" })
        {
            Assert.False(SolutionSupport.DeconstructGlobalRef(bad, out node, out element), bad);
            Assert.Null(node);
        }
    }
}

public class SolutionStatusTests
{
    [Fact]
    public void ANodeHasOneRecordThatTakesItsNewLevelAndLeavesWithIt()
    {
        var status = new SolutionStatus(null!);
        FakeNode amp = new("Amp"), page = new("Page");

        // A second AddRecord for Amp replaces its level and keeps its first position; removing Amp
        // a second time does nothing.
        status.AddRecord(amp, StatusLevel.Warning);
        status.AddRecord(page, StatusLevel.Message);
        status.AddRecord(amp, StatusLevel.Error);
        Assert.Equal([(amp, StatusLevel.Error), (page, StatusLevel.Message)], status.Records.Select(r => (r.Node, r.Level)));

        status.RemoveRecord(amp);
        status.RemoveRecord(amp);
        Assert.Equal([page], status.Records.Select(r => r.Node));
    }
}

[Collection(AppFolderCollection.Name)]
public class SolutionInfoTests
{
    [Fact]
    public void ARelativeLocationAndANameGiveTheSolutionFileWhereTheFormFoundTheLocation()
    {
        // A bare name gets the .nsln extension.
        Assert.Equal("Demo.nsln", SolutionInfo.MakeSolutionPath("Demo"));
        var folder = AppFolder.JoinPath("Solutions");
        var info = new SolutionInfo(@".\Solutions", "Demo");
        Assert.Equal("Demo", info.Name);
        Assert.Equal(folder, info.Location.AbsolutePath);
        Assert.Equal(Path.Join(folder, "Demo.nsln"), info.SolutionFile.AbsolutePath);

        // Equality and the hash code ignore the case of the file name.
        var same = new SolutionInfo(Path.Join(folder, "DEMO.nsln"));
        Assert.Equal(info, same);
        Assert.Equal(info.GetHashCode(), same.GetHashCode());
        Assert.NotEqual(info, new SolutionInfo(Path.Join(folder, "Other.nsln")));

        // A location that exists only under the other folder is where the solution goes, as the
        // new solution form checked it.
        var shared = AppFolder.JoinPath("Shared", includePersonal: false);
        Directory.CreateDirectory(shared);
        Assert.Equal(Path.Join(shared, "Demo.nsln"), new SolutionInfo(@".\Shared", "Demo").SolutionFile.AbsolutePath);
    }

    [Fact]
    public void CreateStreamOpensAnExistingFileOrCreatesItAnew()
    {
        Directory.CreateDirectory(AppFolder.JoinPath("Streams"));
        var info = new SolutionInfo(@".\Streams", "Locked");
        Assert.False(info.SolutionExists);
        // Without truncate the file must already exist; with truncate it is created, or emptied
        // when it exists.
        Assert.Throws<FileNotFoundException>(() => info.CreateStream(truncate: false).Dispose());
        using (var stream = info.CreateStream(truncate: true))
            stream.Write("<Solution />"u8);
        Assert.True(info.SolutionExists);
        using (var stream = info.CreateStream(truncate: false))
        {
            // The 12 bytes written above are still there when the file is opened without truncate.
            Assert.Equal(12, stream.Length);
            // While the stream is open, no other writer can open the file.
            Assert.Throws<IOException>(() => File.OpenWrite(info.SolutionFile.AbsolutePath).Dispose());
        }
        using (var stream = info.CreateStream(truncate: true))
            Assert.Equal(0, stream.Length);
    }
}
