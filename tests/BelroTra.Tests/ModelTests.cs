/*
 * Exercises NodeModel's attribute defaults and writes on its XElement, its child ordering under a
 * parent model, attribute and element import, and the repeat-time floor that ButtonSettings keeps
 * on a model. Each test takes the XElement from GetElement and asserts its attributes or child
 * names after a sequence of calls on the model. An element obtained once keeps showing the later
 * changes.
 */
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers.Modules;
using Xunit;

namespace BelroTra.Tests;

public class ModelTests
{
    /// <summary>
    /// Local names of the element's children in document order.
    /// </summary>
    static string[] Names(XElement element) => element.Elements().Select(e => e.Name.LocalName).ToArray();

    [Fact]
    public void DefaultsStayDetachedUntilSetAndStoredValuesAreRead()
    {
        var model = new NodeModel("Page");
        Assert.True(model.IsNewElement);
        // Defining an attribute returns its value, here the default because a new element stores
        // none; nothing is written to the element until a setter runs.
        Assert.Equal(500, model.DefineAttributeSetDefault("Delay", 500));
        Assert.Null(model.DefineAttributeSetDefault("Label"));
        Assert.False(model.DefineAttributeSetDefault("Flag", false));
        var element = model.GetElement();
        Assert.False(element.HasAttributes);

        // SetAttribute writes even a value equal to the default, while the empty Label string
        // leaves no attribute: only Delay and Flag appear below.
        model.SetAttribute("Delay", 500);
        model.SetAttributeClearOnDefault("Flag", true);
        model.SetAttribute("Label", "");
        Assert.Equal(["500", "True"], element.Attributes().Select(a => a.Value));
        // SetAttributeClearOnDefault removes Flag once it returns to its default false; setting
        // Label to null removes that attribute as well.
        model.SetAttributeClearOnDefault("Flag", false);
        model.SetAttribute("Label", "Main");
        Assert.Equal("Main", (string?)element.Attribute("Label"));
        Assert.Null(element.Attribute("Flag"));
        model.SetAttribute("Label", (string?)null);
        Assert.Null(element.Attribute("Label"));
        // Delay was defined with an int default, so setting it with a bool throws, and defining
        // Delay a second time throws too.
        Assert.Throws<InvalidOperationException>(() => model.SetAttributeClearOnDefault("Delay", true));
        Assert.Throws<InvalidOperationException>(() => model.DefineAttributeSetDefault("Delay", 1));

        var stored = new NodeModel("Page", XElement.Parse("<Page Delay='abc' Rate='50' Name='' />"));
        // A stored value that doesn't parse (abc) or fails the validator (50 < 100) yields the
        // default, but the stored text stays in the element; a stored empty string is read as
        // empty.
        Assert.Equal(7, stored.DefineAttributeSetDefault("Delay", 7));
        Assert.Equal(100, stored.DefineAttributeSetDefault("Rate", 100, v => v >= 100));
        Assert.Equal("", stored.DefineAttributeSetDefault("Name"));
        Assert.Equal("50", (string?)stored.GetElement().Attribute("Rate"));
    }

    [Fact]
    public void ChildrenConnectReorderAndLeave()
    {
        var parent = new NodeModel("Pages");
        var nodes = new[] { new FakeNode("A"), new FakeNode("B"), new FakeNode("C") };
        var models = nodes.Select(n => { var m = new NodeModel(n.Name); m.InitAndConnect(n, parent); return m; }).ToArray();
        var element = parent.GetElement();
        Assert.Equal(["A", "B", "C"], Names(element));

        // Listed children move to the front in the given order and unlisted ones keep their order
        // behind them: [C, A] applied to A, B, C gives C, A, B.
        parent.ReorderChildren([nodes[2], nodes[0]]);
        Assert.Equal(["C", "A", "B"], Names(element));
        parent.ReorderChildren([nodes[0], nodes[1], nodes[2]]);
        Assert.Equal(["A", "B", "C"], Names(element));

        // Removing a child disconnects its model and drops its element; reconnecting through the
        // flag appends the element at the end, not at its old place.
        parent.RemoveChild(nodes[1]);
        Assert.False(models[1].ConnectedToParent);
        Assert.Equal(["A", "C"], Names(element));
        models[1].ConnectedToParent = true;
        Assert.Equal(["A", "C", "B"], Names(element));
        // A model that was already initialised can't be initialised and connected again.
        Assert.Throws<InvalidOperationException>(() => models[1].InitAndConnect(nodes[1], parent));
    }

    [Fact]
    public void ImportReplacesOnlyTheDefinedAttributesAndCopiesTheElements()
    {
        var model = new NodeModel("Style", XElement.Parse("<Style Name='Old' Size='3' Other='x' />"));
        // Importing before any attribute is defined throws.
        Assert.Throws<InvalidOperationException>(() => model.ImportAttributes(new XElement("Style"), replaceAttributes: true));
        model.DefineAttributeSetDefault("Name");
        model.DefineAttributeSetDefault("Size", 1);
        model.DefineAttributeSetDefault("Color");
        var source = XElement.Parse("<Style Name='New' Color='Red' Extra='y'><State /><State /></Style>");

        // With replaceAttributes only defined attributes are touched: Name is overwritten, Size is
        // removed because the source lacks it, and Color is added. Other is kept and the undefined
        // Extra is ignored. Child elements are copied under the model's element, and the source
        // keeps its two children.
        var copies = model.ImportAttributesAndElements(source, replaceAttributes: true);
        var element = model.GetElement();
        Assert.Equal(["Name=New", "Other=x", "Color=Red"], element.Attributes().Select(a => $"{a.Name}={a.Value}"));
        Assert.Equal(2, copies.Count);
        Assert.All(copies, copy => Assert.Same(element, copy.Parent));
        Assert.Equal(2, source.Elements().Count());

        // Merge mode overwrites an attribute the element already holds.
        model.ImportAttributes(XElement.Parse("<Style Name='Merged' Extra='y' />"));
        // Unlike replace mode, merging also adds Extra, which was never defined, and removes
        // nothing.
        Assert.Equal(["Name=Merged", "Other=x", "Color=Red", "Extra=y"], element.Attributes().Select(a => $"{a.Name}={a.Value}"));
    }

    [Fact]
    public void ButtonSettingsKeepTheRepeatTimesAtOrAboveTheFloor()
    {
        var model = new NodeModel("KC", XElement.Parse("<KC RepeatDelay='99' RepeatInterval='150' />"));
        // The stored delay 99 is below the floor, so it reads as the default 500, while the stored
        // interval 150 is kept.
        var settings = new ButtonSettings(null!, null!, model);
        Assert.Equal(500, settings.RepeatDelay);
        Assert.Equal(150, settings.RepeatInterval);

        // 100 is accepted and written as text; 99 for the interval throws and leaves 150 in place.
        settings.RepeatDelay = 100;
        Assert.Equal("100", (string?)model.GetElement().Attribute("RepeatDelay"));
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.RepeatInterval = 99);
        Assert.Equal(150, settings.RepeatInterval);
    }
}
