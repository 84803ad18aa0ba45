/*
 * Keeps an "EventHandlers" element and an ordered list of EventHandlerDocument children, one per
 * requested event name, in the order the names are given. When loading from XML, elements whose
 * event matches a requested name become children; the rest are set aside by event name so a later
 * ResetEventHandlers can revive them instead of starting blank. ResetEventHandlers moves, revives
 * or creates children to match a new name list, drops the surplus and then raises ResetEvent. An
 * optional name prefix is pushed to every child, including ones inserted later.
 */
namespace BelroTra.ViewModels.Scripting;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

using WpfFramework.Utilities;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;

internal sealed class EventHandlerSection : SectionNode<EventHandlerDocument>
{
    private static readonly XName MyXName = "EventHandlers";

    private const string MyTitle = "Event Handlers";
    /// <summary>
    /// Null when nothing is set aside; otherwise maps an event name to the first element found for
    /// it.
    /// </summary>
    private Dictionary<string, XElement>? unusedElements_;
    private string? namePrefix_;

    public static XName GetXName() => MyXName;

    public EventHandlerSection(INode parent, NodeModel parentModel, params string[] eventHandlerNames)
    : this(parent, parentModel, (IReadOnlyList<string>)eventHandlerNames)
    {
    }

    public EventHandlerSection(INode parent, NodeModel parentModel, IReadOnlyList<string> eventHandlerNames)
    : base(new(MyXName), parent, MyTitle)
    {
        Model.Node = this;
        Model.ParentModel = parentModel;
        Model.Changed += Model_Changed;

        // A new section has no XML to draw on, so each requested name becomes a fresh handler
        // through CreateEventHandler.
        CreateChildren(eventHandlerNames, CreateEventHandler);
    }

    public EventHandlerSection(INode parent, NodeModel parentModel, XElement element, params string[] eventHandlerNames)
    : this(parent, parentModel, element, (IReadOnlyList<string>)eventHandlerNames)
    {
    }

    public EventHandlerSection(INode parent, NodeModel parentModel, XElement element, IReadOnlyList<string> eventHandlerNames)
    : base(new(MyXName, element), parent, MyTitle)
    {
        Model.Node = this;
        Model.ParentModel = parentModel;
        Model.Changed += Model_Changed;

        List<EventHandlerDocument>? children = null;
        foreach (var e in Model.GetChildElements(EventHandlerDocument.GetXName()))
        {
            var eventName = EventHandlerDocument.GetEventName(e);
            // An element from which GetEventName yields null is neither loaded nor set aside.
            if (eventName is null)
            {
                continue;
            }

            if (eventHandlerNames.Contains(eventName))
            {
                // Load this element into the child list
                var child = new EventHandlerDocument(this, Model, e);
                (children ??= []).Add(child);
            }
            else
            {
                // Save it aside in the map
                // Must avoid multiple elements with the same event name
                var map = unusedElements_ ??= [];
                // Only the first element for a given event name is kept; later duplicates are
                // dropped from the map.
                if (!map.ContainsKey(eventName))
                {
                    map.Add(eventName, e);
                }
            }
        }

        // When no element matched, every handler is created fresh, as in the constructor without
        // XML.
        if (children is null)
        {
            CreateChildren(eventHandlerNames, CreateEventHandler);
            return;
        }

        // If all eventHandlerNames matched an element, then count == eventHandlerNames.Count
        // This algorithm maintains the order in which the event handlers should be created
        for (int i = 0; i < eventHandlerNames.Count; ++i)
        {
            // Trace: names [Click, Hold, Release] with loaded children [Release, Click]. At i=0
            // Click is found at 1 and moved to 0, giving [Click, Release]; at i=1 Hold is absent
            // and inserted new, giving [Click, Hold, Release]; at i=2 Release already matches.
            if (i >= children.Count || eventHandlerNames[i] != children[i].Name)
            {
                var index = children.IndexOf(child => child.Name == eventHandlerNames[i]);
                if (index == -1)
                {
                    // It is a new element
                    children.Insert(i, new EventHandlerDocument(this, Model, eventHandlerNames[i]));
                }
                else
                {
                    // The element was not at the expected index, but it does exist
                    var child = children[index];
                    children.RemoveAt(index);
                    children.Insert(i, child);
                }
            }
        }

        // The children are added in one call only after the order has been fixed.
        AddChildren(children);
    }

    public string? NamePrefix
    {
        get => namePrefix_;
        // Init-only and not null: the prefix is applied to children that already exist, and
        // OnChildInserted applies it to children added later.
        [param: DisallowNull]
        init
        {
            namePrefix_ = value;
            foreach (var child in Children)
            {
                child.SetNamePrefix(value);
            }
        }
    }

    /// <inheritdoc/>
    protected override void OnChildInserted(int index, EventHandlerDocument child, int count)
    {
        base.OnChildInserted(index, child, count);
        // Children inserted after the prefix was set get the same prefix, so every item shows the
        // same form of name.
        if (namePrefix_ is not null)
        {
            child.SetNamePrefix(namePrefix_);
        }
    }

    /// <summary>
    /// Carries the section's parent node and the handler list as it stands after a reset.
    /// </summary>
    public class ResetEventArgs : System.EventArgs
    {
        public ResetEventArgs(INode node, IReadOnlyList<EventHandlerDocument> eventHandlers)
        {
            Node = node;
            EventHandlers = eventHandlers;
        }

        public INode Node { get; }
        public IReadOnlyList<EventHandlerDocument> EventHandlers { get; }
    }

    public delegate void ResetEventHandler(object sender, ResetEventArgs e);
    public event ResetEventHandler? ResetEvent;

    public IReadOnlyList<EventHandlerDocument> EventHandlers => Children;

    private EventHandlerDocument CreateEventHandler(string name) => new(this, Model, name);

    public void ResetEventHandlers(params string[] eventHandlerNames) => ResetEventHandlers((IReadOnlyList<string>)eventHandlerNames);

    /// <summary>
    /// Follows the same ordering as the loading constructor, but on the live children, and can
    /// revive set-aside elements. Trace: children [A, B] and names [B, C]. At i=0 B is moved from 1
    /// to 0, giving [B, A]; at i=1 C is inserted, giving [B, C, A]; the removal loop then drops A.
    /// </summary>
    public void ResetEventHandlers(IReadOnlyList<string> eventHandlerNames)
    {
        for (int i = 0; i < eventHandlerNames.Count; ++i)
        {
            string eventHandlerName = eventHandlerNames[i];
            
            // Is child at i not already a match?
            if (i >= Children.Count || eventHandlerName != Children[i].Name)
            {
                // Find an existing child that matches
                var index = Children.IndexOf(child => child.Name == eventHandlerName);
                if (index != -1)
                {
                    MoveChild(index, i);
                    continue;
                }

                // Look for an unused element that matches
                if (unusedElements_ is not null && unusedElements_.TryGetValue(eventHandlerName, out var element))
                {
                    // Create child from the unused element
                    InsertChild(i, new EventHandlerDocument(this, Model, element));
                    // A revived element leaves the map, and an empty map is reset to null so null
                    // keeps meaning nothing is set aside.
                    unusedElements_.Remove(eventHandlerName);
                    if (unusedElements_.Count == 0)
                    {
                        unusedElements_ = null;
                    }
                }
                else
                {
                    // Create new child
                    InsertChild(i, new(this, Model, eventHandlerName));
                }
            }
        }

        // Remove children no longer used
        for (int c = Children.Count - 1; c >= eventHandlerNames.Count; --c)
        {
            // Removes from the end down to the requested count, so the indexes still to be visited
            // stay valid.
            RemoveChildAt(c);
        }

        // Raise event after, so we provide the latest state of the events we handle
        ResetEvent?.Invoke(this, new ResetEventArgs(Parent, EventHandlers));
    }

    /// <summary>
    /// An addition marks the section as connected; a removal that leaves no child elements marks it
    /// as disconnected.
    /// </summary>
    private void Model_Changed(object? sender, XObjectChangeEventArgs e)
    {
        switch (e.ObjectChange)
        {
        case XObjectChange.Add:
            Model.ConnectedToParent = true;
            break;
        case XObjectChange.Remove when !Model.HasChildElements:
            Model.ConnectedToParent = false;
            break;
        }
    }
}
