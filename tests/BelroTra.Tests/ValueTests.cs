/*
 * Checks PropertyValue, which holds either a number or a string. It also covers the range and
 * state prototypes that give defaults and validate values, the controller models with their
 * capacities, and the selector that filters those models. Each test builds values or descriptors
 * and asserts conversions, defaults and exceptions. The selector test also follows the order of
 * its PropertyChanged notifications.
 */
using System.Globalization;
using BelroTra.ViewModels.ControlNodes;
using Scripting.Controllers;
using Scripting.DeviceDrivers;
using Xunit;

namespace BelroTra.Tests;

public class ValueTests
{
    [Fact]
    public void APropertyValueHoldsOneKindAndPrintsInvariant()
    {
        var culture = CultureInfo.CurrentCulture;
        // German formatting uses a comma for decimals, so getting 1.5 shows that ToString ignores
        // the current culture; the finally block restores it.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            PropertyValue range = 1.5, state = "On";
            Assert.Equal("1.5", range.ToString());
            Assert.Equal(1.5, (double)range);
            Assert.Equal("On", (string?)state);
            // Casting to the other kind throws instead of converting.
            Assert.Throws<InvalidOperationException>(() => (string?)range);
            Assert.Throws<InvalidOperationException>(() => (double)state);
            Assert.Equal(new PropertyValue("On"), state);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void PrototypesGiveTheDefaultAndValidateValues()
    {
        // In these three ranges the default is 0 when the range includes it and otherwise the
        // lower bound: 5 to 10 gives 5, -3 to 3 gives 0, -10 to -2 gives -10.
        Assert.Equal(5, (double)new PropertyValue(new RangePrototype(5, 10, 1)));
        Assert.Equal(0, (double)new PropertyValue(new RangePrototype(-3, 3, 1)));
        Assert.Equal(-10, (double)new PropertyValue(RangePrototype.CreateFromDefinition("-10 to -2 step 1")!));
        // Spaces around the comma are dropped and the first state becomes the default.
        var states = StatePrototype.CreateFromDefinition("On , Off")!;
        Assert.Equal("On", (string?)new PropertyValue(states));
        Assert.True(states.ValidateValue(new PropertyValue("Off"), strictMode: true));
        Assert.False(states.ValidateValue(new PropertyValue("Dim"), strictMode: true));
        // Outside strict mode any string passes, but a number doesn't fit a state prototype.
        Assert.True(states.ValidateValue(new PropertyValue("Dim")));
        Assert.False(states.ValidateValue(new PropertyValue(1.0)));
        var range = new RangePrototype(0, 100, 1);
        Assert.False(range.ValidateValue(new PropertyValue(101.0), strictMode: true));
        // Empty entries, edge commas and quotes make a state definition invalid; a step of zero or
        // below does the same for a range.
        foreach (var bad in new[] { "", "On,", ",On", "On,,Off", "\"On\"" })
        {
            Assert.Null(StatePrototype.CreateFromDefinition(bad));
            Assert.False(StatePrototype.ValidateDefinition(bad));
        }
        Assert.Null(RangePrototype.CreateFromDefinition("0 to 10 step -1"));
        Assert.Null(RangePrototype.CreateFromDefinition("0 to 10 step 0"));
        // The hash is taken before GetDefinition and must still match after it.
        int hash = states.GetHashCode();
        Assert.Equal("On, Off", states.GetDefinition());
        Assert.Equal(hash, states.GetHashCode());
    }

    [Fact]
    public void ControllerModelsHaveTheirCapacities()
    {
        var kc = ControllerDesc.CreateEx("KC10E");
        Assert.Equal((ControllerFamily.KC, 10, false, true, 6), (kc.Family, kc.ButtonCount, kc.Rotary, kc.Ethernet, kc.SerialDeviceCount));
        Assert.Equal(16, kc.ChannelCount);
        // Channels are numbered 1 to 16 with differing capacities: 65536 for channel 1, 32 times
        // that for channel 15 and 11 times for channel 16; channel 0 is out of range.
        Assert.Equal(65536, kc.GetChannelCapacity(1));
        Assert.Equal(32 * 65536, kc.GetChannelCapacity(15));
        Assert.Equal(11 * 65536, kc.GetChannelCapacity(16));
        Assert.Throws<ArgumentOutOfRangeException>(() => kc.GetChannelCapacity(0));
        Assert.Equal(4, ControllerDesc.CreateEx("KCS6V").SerialDeviceCount);
        Assert.Equal(0, ControllerDesc.CreateEx("KD8").SerialDeviceCount);
        Assert.Equal("KC8V", ControllerDesc.Designer.Model);
        // Create returns null for a name it doesn't accept, while CreateEx throws.
        Assert.Null(ControllerDesc.Create("kc4"));
        Assert.Throws<ArgumentException>(() => ControllerDesc.CreateEx("KX"));
    }

    [Fact]
    public void TheSelectorNarrowsEveryListByTheOtherFilters()
    {
        var selector = new ControllerSelector();
        // Unfiltered, the list holds all 15 models, without KCX.
        Assert.Equal(15, selector.ModelList.Length);
        Assert.DoesNotContain("KCX", selector.ModelList);
        var changed = new List<string?>();
        selector.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // A button count of 10 narrows the model, family and rotary lists, where null stands for
        // any; the notifications arrive in the order asserted, with ButtonCountList among them.
        selector.ButtonCount = 10;
        Assert.Equal(["KC10", "KC10E"], selector.ModelList);
        Assert.Equal([null, ControllerFamily.KC], selector.FamilyList.Select(p => p.Value));
        Assert.Equal([null, false], selector.RotaryList.Select(p => p.Value));
        Assert.Equal([nameof(selector.ButtonCount), nameof(selector.ModelList), nameof(selector.FamilyList), nameof(selector.ButtonCountList), nameof(selector.RotaryList)], changed);

        selector.Model = "KC10E";
        Assert.Equal(10, selector.Descriptor!.ButtonCount);
        // A model outside the list is refused; Reset clears the filters and brings back all 15.
        Assert.Throws<InvalidOperationException>(() => selector.Model = "KCX");
        selector.Reset();
        Assert.Null(selector.ButtonCount);
        Assert.Equal(15, selector.ModelList.Length);
    }
}
