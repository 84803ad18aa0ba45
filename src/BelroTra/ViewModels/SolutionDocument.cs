/*
 * Root view-model node of an open solution, owning its XML model, its archive and the child
 * sections for snippets, secondary editors and controllers. It centralises three kinds of deferred
 * work that nodes request: pre-write notifications flushed before saving, node broadcasts batched
 * while a broadcast lock is held, and bring-to-front requests run one at a time. Bringing a node
 * to front selects its ancestor chain and records its document in a back/forward history that node
 * removal and swapping keep consistent. The dirty flag follows model changes and pre-write
 * requests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using Scripting.Controllers;
using WpfFramework.Utilities;
using System;
using Scripting;
using BelroTra.ViewModels.MetaCompiler;

namespace BelroTra.ViewModels;

internal class SolutionDocument : NodeBase, ISupportPreWriteNotification, IDisposable
{
    public const string MyDefaultName = "Untitled";
    private static readonly XName MyXname = "Solution";

    public static SolutionDocument Create(SolutionArchive archive, OptionsViewModel options, XElement element)
    {
        var solution = new SolutionDocument(archive, options, element);

        solution.OnLoad(solution, LoadOperation.Load);

        return solution;
    }

    /// <summary>
    /// New-solution path: the model starts with a null element and one controller is created before
    /// OnLoad, so the load pass sees it.
    /// </summary>
    public static SolutionDocument Create(SolutionArchive archive, OptionsViewModel options,
        ControllerDesc controllerDesc, string controllerName)
    {
        var solution = new SolutionDocument(archive, options, null);

        solution.ControllerContainer.CreateController(controllerDesc, controllerName);
        solution.OnLoad(solution, LoadOperation.Load);

        return solution;
    }

    private SolutionDocument(SolutionArchive archive, OptionsViewModel options, XElement element)
        : base(new NodeModel(MyXname, element), archive.Info.Name)
    {
        Archive = archive;
        Options = options;

        // Children are added in the order snippets, secondary editors, controllers; the controller
        // container comes from the control node manager that Initialise creates, so Initialise has
        // to run before that line.
        AddChild(SnippetCollection = new SnippetCollection(this));

        SecondaryEditorContainer = new SecondaryEditorContainer(this, Model);
        SecondaryEditorContainer.Initialise();

        AddChild(SecondaryEditorContainer);
        AddChild(SecondaryEditorContainer.GetControllerContainer());
    }

    ~SolutionDocument()
        => Dispose(false);

    public void Dispose()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Programmer and archive are released only on an explicit Dispose; the finalizer path touches
    /// neither.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposed_)
        {
            if (disposing)
            {
                Programmer.Dispose();
                Archive.Dispose();
            }
            disposed_ = true;
        }
    }

    public XElement GetXElement()
        => Model.GetElement();

    /// <summary>
    /// Each target is taken out of the set before it is notified, so a target that requests again
    /// during its own notification is re-queued and handled in this same loop, which runs until the
    /// queue is empty.
    /// </summary>
    public void PreWriteNotification()
    {
        for (;;)
        {
            if (!notificationQueue_.TryDequeue(out var notifyObject))
                break;

            _ = notificationSet_.Remove(notifyObject);
            notifyObject.PreWriteNotification();
        }
    }

    /// <summary>
    /// The set makes repeat requests from one target no-ops until the next flush; only a new
    /// request marks the solution dirty.
    /// </summary>
    public void RequestPreWriteNotification(ISupportPreWriteNotification target)
    {
        if (notificationSet_.Add(target))
        {
            notificationQueue_.Enqueue(target);
            IsDirty = true;
        }
    }

    public bool IsDirty
    {
        get => isDirty_;

        private set
        {
            // Ignoring changes unless loaded keeps load-time model edits from marking the solution
            // dirty.
            if (value == isDirty_ || LoadState != LoadState.Loaded)
                return;

            isDirty_ = value;

            // The Changed handler exists only to set the flag, so it is detached once dirty and
            // reattached when cleared; with OnLoaded and OnUnloaded this keeps it subscribed
            // exactly while loaded and clean.
            if (value)
                Model.Changed -= Model_Changed;
            else
                Model.Changed += Model_Changed;

            RaisePropertyChanged(nameof(IsDirty));
        }
    }

    public void ClearIsDirty()
        => IsDirty = false;

    private void Model_Changed(object sender, XObjectChangeEventArgs e)
        => IsDirty = true;

    public SolutionArchive Archive { get; }

    public OptionsViewModel Options { get; }

    public SnippetCollection SnippetCollection { get; }

    public ControllerContainer ControllerContainer
        => SecondaryEditorContainer.GetControllerContainer();

    public IReadOnlyList<ControllerDocument> Controllers
        => ControllerContainer.Controllers;

    public DeviceContainer DeviceContainer
        => SecondaryEditorContainer.DeviceContainer;

    public IReadOnlyList<DeviceDocument> Devices
        => DeviceContainer.Devices;

    public StyleLibrary StyleLibrary
        => SecondaryEditorContainer.StyleLibrary;

    public Programmer Programmer
        => SecondaryEditorContainer.Programmer;

    public SolutionStatus Status
        => SecondaryEditorContainer.Status;

    public ControlNodeManager GetControlNodeManager()
        => SecondaryEditorContainer.GetControlNodeManager();

    public IEnumerable<IControlNode> GetControlNodes()
        => GetControlNodeManager().GetControlNodes();

    public IReadOnlyList<ControllerDocument> GetControllers()
        => GetControlNodeManager().GetControllers();

    public IReadOnlyList<DeviceDocument> GetDevices()
        => GetControlNodeManager().GetDevices();

    public IEnumerable<TDevice> GetDevices<TDevice>()
        where TDevice : DeviceDocument
        => GetControlNodeManager().GetDevices<TDevice>();

    /// <summary>
    /// Flattens every page of every controller; evaluated lazily on each enumeration.
    /// </summary>
    public IEnumerable<ButtonDocument> GetAllButtons()
        => Controllers.SelectMany(controller => controller.Pages)
            .SelectMany(page => page.Buttons);

    public IEnumerable<CoreButtonDocument> GetAllCoreButtons()
        => Controllers.SelectMany(controller => controller.Pages)
            .SelectMany(page => page.Buttons)
            .OfType<CoreButtonDocument>();

    public SecondaryEditorContainer SecondaryEditorContainer { get; }

    public IReadOnlyList<IEditorNode> SecondaryEditors
        => SecondaryEditorContainer.SecondaryEditors;

    /// <summary>
    /// Holds broadcasts while the returned scope is alive; nested locks stack through the counter
    /// and the queue is flushed when the last one is disposed.
    /// </summary>
    public IOperationScope GetNodeBroadcastLock()
        => new BroadcastLock(this);

    public void OnNodeBroadcast(INode node, BroadcastOperation operation, BroadcastArgs args)
    {
        broadcastQueue_.Add(new BroadcastMessage
        {
            Node = node,
            Operation = operation,
            Args = args
        });

        CycleBroadcastQueue();
    }

    /// <summary>
    /// Runs at once when no lock is held; otherwise it waits until every queued broadcast before it
    /// has been dispatched.
    /// </summary>
    public void QueuePostBroadcastAction(Action action)
    {
        if (broadcastLockCount_ == 0)
            action();
        else
            postBroadcastActions_.Enqueue(action);
    }

    /// <summary>
    /// Loops until the lock is held or both queues are empty. Broadcast batches come first: after
    /// each post-broadcast action, any broadcasts it raised are dispatched before the next action
    /// runs.
    /// </summary>
    private void CycleBroadcastQueue()
    {
        while (broadcastLockCount_ == 0)
            if (broadcastQueue_.Count != 0)
            {
                var oldQueue = broadcastQueue_;

                // A fresh list is swapped in so broadcasts raised during dispatch collect into a
                // new batch instead of changing the list being iterated.
                broadcastQueue_ = new List<BroadcastMessage>(DefaultBroadcastQueueCapacity);

                // Holding the count above zero while dispatching makes nested OnNodeBroadcast
                // calls only queue, so this loop is never re-entered.
                broadcastLockCount_++;

                base.OnNodeBroadcast(oldQueue);

                broadcastLockCount_--;
            }
            else if (postBroadcastActions_.Count != 0)
            {
                var callback = postBroadcastActions_.Dequeue();

                broadcastLockCount_++;

                callback();

                broadcastLockCount_--;
            }
            else
                break;
    }

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);

        {
            // On load the first controller, if any, is brought to front and recorded in history;
            // the style library is brought to front without a history entry.
            var controllers = ControllerContainer.Controllers;

            if (controllers.Count != 0)
                BringToFront(controllers[0]);
        }

        BringToFront(StyleLibrary, false);

        // Subscribes only when clean, matching the IsDirty setter, which attaches and detaches the
        // handler by itself once loaded.
        if (!IsDirty)
            Model.Changed += Model_Changed;
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);

        if (!IsDirty)
            Model.Changed -= Model_Changed;
    }

    public void OnNodeSwapped(INode node, INode replacement)
    {
        CheckDocumentHistoryForSwappedNode(node, replacement);
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);

        CheckDocumentHistoryForRemovedNode(node);
    }

    /// <summary>
    /// Enqueues without processing; the request runs during the next BringToFront drain.
    /// </summary>
    public void QueueBringToFront(INode node, bool updateDocumentHstory = true)
        => bringToFrontQueue_.Enqueue((node, updateDocumentHstory));

    public void BringToFront(INode node, bool updateDocumentHstory = true)
    {
        bringToFrontQueue_.Enqueue((node, updateDocumentHstory));

        // A count other than 1 means an outer call is already draining, often one further up this
        // same stack, so the request is left for that loop. Example: bringing X forward triggers
        // BringToFront(Y); Y is queued behind X and runs once X finishes.
        if (bringToFrontQueue_.Count != 1)
            return;

        while (bringToFrontQueue_.Count != 0)
        {
            var bringToFrontRequest = bringToFrontQueue_.Peek();

            node = bringToFrontRequest.Node;
            updateDocumentHstory = bringToFrontRequest.UpdateDocHistory;

            BringToFrontInternal(node, updateDocumentHstory);
            // Dequeuing only after processing keeps the count at least 1, which is what makes
            // nested calls just enqueue.
            bringToFrontQueue_.Dequeue();
        }
    }

    
    private void BringToFrontInternal(INode node, bool updateDocumentHstory)
    {
        // Nodes outside any editor node are ignored.
        if (!SolutionSupport.TryFindAncestorOrSelf(node, out IEditorNode owner))
            return;

        // Follows PromoteToFront until a node returns itself or a node is not a focus node; the
        // final node is the one actually shown.
        for (;;)
        {
            if (node is not IFocusNode focus)
                break;

            var target = focus.PromoteToFront();

            if (target == node)
                break;

            node = target;
        }

        var selectionList = new List<INode>(DefaultBroadcastQueueCapacity);
        INode current = node;

        do
        {
            selectionList.Add(current);
        } while (current.TryGetParent(out current));

        // Selects from the root down to the node, so each parent is selected before its child.
        for (var ix = selectionList.Count - 1; ix >= 0; --ix)
            selectionList[ix].IsSelected = true;

        // Each focus node on the chain, nearest first, is told which descendant is coming to the
        // front.
        for (var ix = 0; ix < selectionList.Count; ++ix)
            if (selectionList[ix] is IFocusNode it)
                it.BringToFront(node);

        if (updateDocumentHstory && SolutionSupport.TryFindAncestorOrSelf(node, out IDocumentNode doc))
            AddToDocumentHistory(doc);
    }

    private readonly Queue<ISupportPreWriteNotification> notificationQueue_ = new();
    private readonly HashSet<ISupportPreWriteNotification> notificationSet_ = new();
    private bool disposed_;
    private bool isDirty_;

    private const int DefaultBroadcastQueueCapacity = 16;
    /// <summary>
    /// Nesting depth of broadcast locks and dispatch passes; broadcasts are dispatched only at
    /// zero.
    /// </summary>
    private uint broadcastLockCount_;
    
    private List<BroadcastMessage> broadcastQueue_ = new(DefaultBroadcastQueueCapacity);
    private readonly Queue<Action> postBroadcastActions_ = new();
    private readonly Queue<(INode Node, bool UpdateDocHistory)> bringToFrontQueue_ = new(4);

    /// <summary>
    /// Only direct children may report selection changes; anything else throws.
    /// </summary>
    public override void OnChildIsSelectedChanged(INode child, bool isSelected)
    {
        if (!GetChildren().Contains(child))
            throw new InvalidOperationException();
    }

    private sealed class BroadcastLock : IOperationScope
    {
        private readonly SolutionDocument document_;
        private bool disposed_;

        public BroadcastLock(SolutionDocument document)
        {
            document_ = document;
            document.broadcastLockCount_++;
        }

        ~BroadcastLock()
            => Dispose(false);

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                disposed_ = true;

                // The disposed_ guard makes each lock decrement the count exactly once; releasing
                // the last one flushes whatever was queued meanwhile.
                if (--document_.broadcastLockCount_ == 0)
                    document_.CycleBroadcastQueue();
            }
        }
    }


    /// <summary>
    /// documentHistoryCursor_ may also equal the list count, a slot past the last entry; CanRewind
    /// is then true and CanFastForward false.
    /// </summary>
    public bool CanRewindActiveDocument
        => documentHistoryCursor_ != 0;

    public bool CanFastForwardActiveDocument
        => documentHistoryCursor_ < documentHistory_.Count - 1;

    /// <summary>
    /// Change notifications are raised only when a Can flag actually flips.
    /// </summary>
    public void RewindActiveDocument()
    {
        if (!CanRewindActiveDocument)
            return;

        var canFastForward = CanFastForwardActiveDocument;
        var document = documentHistory_[--documentHistoryCursor_];

        if (documentHistoryCursor_ == 0)
        {
            RaisePropertyChanged(nameof(CanRewindActiveDocument));
        }

        if (!canFastForward && CanFastForwardActiveDocument)
        {
            RaisePropertyChanged(nameof(CanFastForwardActiveDocument));
        }

        // false stops navigation from adding a new history entry.
        BringToFront(document, false);
    }


    public void FastForwardActiveDocument()
    {
        if (!CanFastForwardActiveDocument)
            return;

        var document = documentHistory_[++documentHistoryCursor_];

        if (documentHistoryCursor_ == 1)
        {
            RaisePropertyChanged(nameof(CanRewindActiveDocument));
        }

        if (!CanFastForwardActiveDocument)
        {
            RaisePropertyChanged(nameof(CanFastForwardActiveDocument));
        }

        BringToFront(document, false);
    }


    /// <summary>
    /// Keeps browser-style history: a new entry drops everything ahead of the cursor and becomes
    /// the last entry.
    /// </summary>
    private void AddToDocumentHistory(IDocumentNode document)
    {
        if (document is null)
        {
            // A null document moves the cursor to the slot past the end, after trimming forward
            // entries. Example: list [A,B,C], cursor 1 trims to [A,B] and sets the cursor to 2; a
            // second null call returns here.
            if (documentHistoryCursor_ == documentHistory_.Count)
                return;

            if (CanFastForwardActiveDocument)
            {
                documentHistory_.RemoveRange(documentHistoryCursor_ + 1,
                    documentHistory_.Count - (documentHistoryCursor_ + 1));

                RaisePropertyChanged(nameof(CanFastForwardActiveDocument));
            }

            if (documentHistoryCursor_++ == 0)
            {
                RaisePropertyChanged(nameof(CanRewindActiveDocument));
            }
        }
        else
        {
            if (documentHistoryCursor_ < documentHistory_.Count &&
                documentHistory_[documentHistoryCursor_] == document)
                return;

            // Find and remove older entry if it already exists
            for (var ix = 0; ix < documentHistoryCursor_; ++ix)
                if (documentHistory_[ix] == document)
                {
                    // Example: list [A,B,C] with cursor 2, adding A removes index 0, giving [B,C]
                    // with cursor 1, and A is then appended, giving [B,C,A] with cursor 2.
                    documentHistory_.RemoveAt(ix);
                    documentHistoryCursor_--;
                    break;
                }

            // Example: list [A,B,C] rewound to cursor 0, adding B trims to [A], then appends to
            // give [A,B] with cursor 1.
            if (CanFastForwardActiveDocument)
            {
                documentHistory_.RemoveRange(documentHistoryCursor_ + 1,
                    documentHistory_.Count - (documentHistoryCursor_ + 1));

                RaisePropertyChanged(nameof(CanFastForwardActiveDocument));
            }

            documentHistory_.Add(document);
            documentHistoryCursor_ = documentHistory_.Count - 1;

            if (documentHistoryCursor_ != 0)
            {
                RaisePropertyChanged(nameof(CanRewindActiveDocument));
            }
        }
    }


    private void CheckDocumentHistoryForRemovedNode(INode node)
    {
        if (node is not IDocumentNode document)
            return;

        var ix = documentHistory_.IndexOf(document);

        if (ix == -1)
            return;

        // Shifting the cursor down keeps it on the same document when an earlier entry goes; if
        // the removed entry is at the cursor, the next entry slides into its place.
        if (ix < documentHistoryCursor_)
        {
            if (--documentHistoryCursor_ == 0)
            {
                RaisePropertyChanged(nameof(CanRewindActiveDocument));
            }
        }

        documentHistory_.RemoveAt(ix);
    }

    private void CheckDocumentHistoryForSwappedNode(INode node, INode replacement)
    {
        if (node is not IDocumentNode document)
            return;

        var ix = documentHistory_.IndexOf(document);

        if (ix == -1)
            return;

        // The cast throws InvalidCastException if the replacement is not an IDocumentNode.
        documentHistory_[ix] = (IDocumentNode)replacement;
    }

    private readonly List<IDocumentNode> documentHistory_ = new();
    /// <summary>
    /// Index of the active entry in documentHistory_, from 0 up to the list count.
    /// </summary>
    private int documentHistoryCursor_;
}
