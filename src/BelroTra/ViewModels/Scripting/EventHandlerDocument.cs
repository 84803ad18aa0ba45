/*
 * Wraps an "EventHandler" XML element whose "Event" attribute holds the event name, and owns one
 * ScriptDocument child that shares its model. A handler loaded from XML creates its script at
 * once; a newly made one writes its name into the attribute and creates the script on first access
 * to Script. The display name can take a one-time prefix. Once the script exists, model changes
 * keep the model's ConnectedToParent flag in step with the script element being present.
 */
namespace BelroTra.ViewModels.Scripting;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

[DisplayName("Event Handler")]
internal class EventHandlerDocument : NodeBase, ISupportNameEx
{
    private static readonly XName MyXName = "EventHandler";
    private static readonly XName EventXName = "Event";

    private string? extendedName_;
    private ScriptDocument? script_;

    public static XName GetXName() => MyXName;

    public static string? GetEventName(XElement element) => ModelBase.GetAttributeValue(element, EventXName);

    public EventHandlerDocument(EventHandlerSection parent, NodeModel parentModel, string name)
    : base(new(MyXName), parent, name)
    {
        Model.Node = this;
        Model.ParentModel = parentModel;
        // Storing the name as the Event attribute is what lets GetEventName recover it when the
        // element is loaded again.
        Model.DefineAttribute(EventXName, name);
    }

    public EventHandlerDocument(INode parent, NodeModel parentModel, XElement element)
    : base(new(MyXName, element), parent, ModelBase.GetAttributeValue(element, EventXName, EventNameFilter))
    {
        Model.InitAndConnect(this, parentModel);
        // Loaded handlers get their script straight away, so the model change handler is
        // subscribed from the start.
        CreateScript();
    }

    /// <summary>
    /// Null, empty or whitespace-only values become "Unknown", so a loaded handler always has a
    /// usable name; for example " " yields "Unknown".
    /// </summary>
    private static string EventNameFilter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        return value;
    }

    /// <summary>
    /// The first read caches Name, so later renames are not reflected here, and a later
    /// SetNamePrefix call would throw.
    /// </summary>
    public override string ExtendedName => extendedName_ ??= Name;

    /// <summary>
    /// Works only once and only before ExtendedName is first read; for example prefix "Page" with
    /// Name "Click" gives "Page Click".
    /// </summary>
    public void SetNamePrefix(string prefix)
    {
        if (extendedName_ is not null)
        {
            throw new NotSupportedException();
        }

        extendedName_ = prefix + " " + Name;
    }

    public ScriptDocument Script
    {
        get
        {
            if (script_ is null)
            {
                CreateScript();
            }

            return script_;
        }
    }

    [MemberNotNull(nameof(script_))]
    private void CreateScript()
    {
        script_ = new ScriptDocument(this, Model);
        AddChild(script_);

        Model.Changed += Model_Changed;
    }

    /// <summary>
    /// Unlike Script, this never creates the script and returns null when none exists yet.
    /// </summary>
    public ScriptDocument? GetScript() => script_;

    private void Model_Changed(object? sender, XObjectChangeEventArgs e)
    {
        switch (e.ObjectChange)
        {
        case XObjectChange.Add:
            // Any addition marks the model as connected again.
            Model.ConnectedToParent = true;
            break;
        case XObjectChange.Remove when Model.ConnectedToParent:         // Detect removed script
            // Only the removal of the script element clears the flag; removing other content
            // leaves it set.
            if (sender is XElement el && el.Name == ScriptDocument.GetScriptXName())
            {
                Model.ConnectedToParent = false;
            }
            break;
        }
    }
}
