/*
 * Builds a flat observable list for choosing an event handler, with a header item for each node
 * that has handlers followed by one item per handler. Build visits the controller, the selected
 * page, that page's selected button and the selected module, in that order, keeping a run of items
 * as it is when the node and its handlers are unchanged. Otherwise it inserts fresh items and
 * drops the run they replace, then prunes whatever is left past the end. It rebuilds on load when
 * empty, on ResetEvent from any tracked section and on relevant selection changes. The Page,
 * Button and Module setters move the ResetEvent subscriptions as the selections change, and a
 * rename retitles the affected run in place.
 */
namespace BelroTra.ViewModels.Scripting;

using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.TreeStructure;

using WpfFramework.Mvvm;
using WpfFramework.Mvvm.Collections;

using System;
using System.Collections.Generic;
using System.Linq;

internal class EventHandlerSelectorList : NodeLeaf
{
    /// <summary>
    /// Title and ExtendedTitle raise a change notification only when the value actually differs;
    /// ToString returns the extended title.
    /// </summary>
    public abstract class ItemBase : ObservableObject
    {
        public abstract bool IsSelectable { get; }
        private string title_;
        private string extendedTitle_;
        public abstract void Retitle();

        protected ItemBase(string title)
        {
            title_ = extendedTitle_ = title;
        }

        protected ItemBase(string title, string extendedTitle)
        {
            title_ = title;
            extendedTitle_ = extendedTitle;
        }

        public string Title
        {
            get => title_;
            protected set
            {
                if (value == title_)
                {
                    return;
                }
                title_ = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        public string ExtendedTitle
        {
            get => extendedTitle_;
            protected set
            {
                if (value == extendedTitle_)
                {
                    return;
                }
                extendedTitle_ = value;
                RaisePropertyChanged(nameof(ExtendedTitle));
            }
        }

        /// <inheritdoc/>
        public override string ToString() => ExtendedTitle;
    }

    public class SectionItem : ItemBase
    {
        private const string SectionTitleSuffix = " Event Handlers";
        private static string GetTitle(INode node) => SolutionSupport.GetTypePlusName(node) + SectionTitleSuffix;

        public SectionItem(INode node, EventHandlerSection section) : base(GetTitle(node))
        {
            Node = node;
            // The count is taken once at creation; the list code relies on it to know how many
            // handler items follow this header, and it does not follow later changes to the
            // section.
            EventHandlerCount = section.ChildCount;
        }

        public override bool IsSelectable => false;

        public INode Node { get; }
        public int EventHandlerCount { get; }
        public EventHandlerDocument? EventHandler => null;

        public override void Retitle()
        {
            Title = GetTitle(Node);
            // Headers use the same text for both titles.
            ExtendedTitle = Title;
        }
    }

    public class EventHandlerItem : ItemBase
    {
        private const string ExtendedTitleInfix = " → ";
        private static string GetTitle(EventHandlerDocument eventHandler) => eventHandler.ExtendedName;
        /// <summary>
        /// The extended title joins the node's type and name, " → " and the handler's ExtendedName.
        /// </summary>
        private static string GetExtendedTitle(SectionItem sectionItem, EventHandlerDocument eventHandler)
        => SolutionSupport.GetTypePlusName(sectionItem.Node) + ExtendedTitleInfix + GetTitle(eventHandler);

        public EventHandlerItem(SectionItem sectionItem, EventHandlerDocument eventHandler)
        : base(GetTitle(eventHandler), GetExtendedTitle(sectionItem, eventHandler))
        {
            SectionItem = sectionItem;
            EventHandler = eventHandler;
        }

        public override bool IsSelectable => true;
        public SectionItem SectionItem { get; }
        public EventHandlerDocument EventHandler { get; }

        /// <summary>
        /// Only ExtendedTitle is refreshed; Title keeps the handler name it had when the item was
        /// built.
        /// </summary>
        public override void Retitle()
        {
            ExtendedTitle = GetExtendedTitle(SectionItem, EventHandler);
        }
    }

    /// <summary>
    /// Created on the first AsReadOnly call and reused afterwards.
    /// </summary>
    private IReadOnlyList<ItemBase>? proxyList_;
    private readonly NotifyingList<ItemBase> list_ = [];
    private PageDocument? page_;
    private ButtonDocument? button_;
    private ISectionNode? moduleContainer_;
    private INode? module_;

    public EventHandlerSelectorList(ControllerDocument parent) : base(parent)
    {
        Controller = parent;
        // The controller's own section is subscribed here once; the page, button and module
        // sections are subscribed through their property setters.
        Controller.EventHandlerSection.ResetEvent += OnResetEvent;
    }

    public ControllerDocument Controller { get; }

    /// <inheritdoc/>
    protected override void OnLoaded(SolutionDocument solution)
    {
        // Builds only when the list is empty.
        if (list_.Count == 0)
        {
            Build();
        }
    }

    /// <inheritdoc/>
    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        if (node is not IHaveEventHandlers)
        {
            return;
        }

        // Locate section node in our list
        var index = list_.IndexOf(item => item is SectionItem a && node == a.Node);
        if (index == -1)
        {
            return;
        }

        SectionItem sectionItem = (SectionItem)list_[index];

        var end = index + 1 + sectionItem.EventHandlerCount;
        while (index < end)
        {
            list_[index++].Retitle();
        }
    }

    /// <inheritdoc/>
    protected override void OnNodeSelected(INode? selection, INode? previousSelection)
    {
        base.OnNodeSelected(selection, previousSelection);

        if (previousSelection is null)
        {
            // A container that had no selected child now has one, so its section must appear.
            Build();
            return;
        }

        // Rebuild on those nodes that host event handlers. Include a copy of our own event handlers
        // Rebuild is slower than specifically tracking which node instance had an event handler selection
        // But that is complicated and this is fast enough
        if (previousSelection == Page || previousSelection == Button || previousSelection == ModuleContainer || previousSelection == Module)
        {
            Build();
        }
    }

    private void OnResetEvent(object sender, EventHandlerSection.ResetEventArgs e) => Build();

    public IReadOnlyList<ItemBase> AsReadOnly()
    => proxyList_ ??= new ObservableList<ItemBase>(list_);

    /// <summary>
    /// Counts handler items only; headers are not included.
    /// </summary>
    public int Count() => list_.OfType<EventHandlerItem>().Count();
    public bool Contains(EventHandlerDocument eventHandler) => list_.OfType<EventHandlerItem>().Any(item => eventHandler == item.EventHandler);
    /// <summary>
    /// Uses LINQ First, so it throws InvalidOperationException when the list holds no handler
    /// items.
    /// </summary>
    public EventHandlerDocument First() => list_.OfType<EventHandlerItem>().First().EventHandler;

    private PageDocument? Page
    {
        get => page_;
        set
        {
            // Returning early on the same page avoids subscribing to its ResetEvent twice;
            // otherwise the old section is unsubscribed before the new one is subscribed.
            if (value == page_)
            {
                return;
            }

            if (page_ is not null)
            {
                page_.EventHandlerSection.ResetEvent -= OnResetEvent;
            }
            page_ = value;
            if (page_ is not null)
            {
                page_.EventHandlerSection.ResetEvent += OnResetEvent;
            }
        }
    }

    private ButtonDocument? Button
    {
        get => button_;
        set
        {
            if (value == button_)
            {
                return;
            }

            if (button_ is not null)
            {
                button_.EventHandlerSection.ResetEvent -= OnResetEvent;
            }
            button_ = value;
            if (button_ is not null)
            {
                button_.EventHandlerSection.ResetEvent += OnResetEvent;
            }
        }
    }

    private ISectionNode? ModuleContainer
    {
        get => moduleContainer_;
        set
        {
            // No subscription is kept for the container; it is only recorded so OnNodeSelected can
            // compare against it.
            if (value == moduleContainer_)
            {
                return;
            }

            moduleContainer_ = value;
        }
    }

    private INode? Module
    {
        get => module_;
        set
        {
            if (value == module_)
            {
                return;
            }

            // Only a module that implements IHaveEventHandlers is subscribed, and only such a
            // module is unsubscribed.
            if (module_ is IHaveEventHandlers haveEventHandlers)
            {
                haveEventHandlers.EventHandlerSection.ResetEvent -= OnResetEvent;
            }
            module_ = value;
            if (module_ is IHaveEventHandlers haveEventHandlers1)
            {
                haveEventHandlers1.EventHandlerSection.ResetEvent += OnResetEvent;
            }
        }
    }

    public void ForceBuild()
    {
        Build();
    }

    private void Build()
    {
        // Each ReplaceAtWith call moves the index past the run it kept or wrote, so it always
        // points at the next slot to fill.
        int index = 0;

        this.ReplaceAtWith(ref index, Controller);

        Page = Controller.PageContainer.SelectedChild;
        if (Page is not null)
        {
            this.ReplaceAtWith(ref index, Page);

            Button = Page.ButtonContainer.SelectedChild;
            if (Button is not null)
            {
                this.ReplaceAtWith(ref index, Button);
            }
        }
        else
        {
            // With no page selected, the button is cleared too, which drops its subscription.
            Button = null;
        }

        var selectedModule = Controller.ModuleOuterContainer.SelectedChild;
        // If the outer container's selection is itself a section node, the module is that node's
        // selected child; otherwise the selection itself is the module.
        if (selectedModule is ISectionNode wrapper)
        {
            ModuleContainer = wrapper;
            Module = wrapper.SelectedChild;
        }
        else
        {
            ModuleContainer = null;
            Module = selectedModule;
        }

        if (Module is not null)
        {
            // This overload removes the run at the index when the module has no event handlers.
            ReplaceAtWith(ref index, Module);
        }

        // Anything beyond the main controller node, page node, button node and module node is
        // a mistake and must be pruned away
        PruneFrom(index);

        EventHandlerDocument? selectedEventHandler = Controller.SelectedEventHandler;
        // A selected handler that no longer appears in the list is cleared.
        if (selectedEventHandler is not null && !Contains(selectedEventHandler))
        {
            Controller.SelectedEventHandler = null;     // New selection
        }
    }

    private void ReplaceAtWith<TNode>(ref int index, TNode node) where TNode : INode, IHaveEventHandlers
    {
        EventHandlerSection section = node.EventHandlerSection;
        ReplaceAtWith(ref index, node, section);
    }

    private void ReplaceAtWith(ref int index, INode module)
    {
        if (module is IHaveEventHandlers haveEventHandlers)
        {
            EventHandlerSection section = haveEventHandlers.EventHandlerSection;
            ReplaceAtWith(ref index, module, section);
            return;
        }

        RemoveAt(index);
    }

    /// <summary>
    /// The item at index is cast to SectionItem, so the caller must keep index on a header or at
    /// the end of the list. A run is kept when its node matches and its handler items equal the
    /// section's handlers in order; for example, a kept header at 3 with 2 handlers moves the index
    /// to 6.
    /// </summary>
    protected void ReplaceAtWith(ref int index, INode node, EventHandlerSection section)
    {
        // See if the element at index is a matching section
        if (list_.Count > index)
        {
            SectionItem sectionItem = (SectionItem)list_[index];
            if (node == sectionItem.Node)
            {
                // Compare event handlers
                if (list_.Skip(index + 1)
                .Take(sectionItem.EventHandlerCount)
                .Cast<EventHandlerItem>()
                .Select(item => item.EventHandler).SequenceEqual(section.EventHandlers))
                {
                    // Found match
                    index += 1 + sectionItem.EventHandlerCount;
                    return;
                }
            }
        }

        // Otherwise a new run is inserted at index, and the old run, now shifted past the new
        // items, is removed.
        ObservableSection(ref index);

        void ObservableSection(ref int index)
        {
            // Create item for the section
            SectionItem sectionItem = new(node, section);
            list_.Insert(index++, sectionItem);

            // Create item for each event handler
            foreach (var eventHandler in section.EventHandlers)
            {
                EventHandlerItem item = new(sectionItem, eventHandler);
                // Each handler item is inserted right after the previous one, so the run matches
                // the section's order.
                list_.Insert(index++, item);
            }

            // Remove the section that was replaced
            RemoveAt(index);
        }
    }

    /// <summary>
    /// Removes the header at index and its EventHandlerCount handler items, last one first, and
    /// does nothing when index equals the count. For example, a header at 3 with 2 handlers removes
    /// items 5, 4 and then 3.
    /// </summary>
    protected void RemoveAt(int index)
    {
        if (index == list_.Count)
        {
            return;                     // No event node to remove
        }

        SectionItem section = (SectionItem)list_[index];

        var end = 1 + section.EventHandlerCount;
        while (end-- != 0)
        {
            list_.RemoveAt(index + end);
        }
    }

    protected void PruneFrom(int index)
    {
        // Removes every item from index to the end, working from the back.
        var count = list_.Count - index;
        while (count-- != 0)
        {
            list_.RemoveAt(index + count);
        }
    }
}
