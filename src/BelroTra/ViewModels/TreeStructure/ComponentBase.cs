/*
 * Gives a tree node an editable name kept in the model's Name attribute, with a two-stage rename:
 * the UI edits LiveName, and CommitLiveName copies it into the committed name. A commit writes the
 * model attribute, clears the cached extended name and raises change notifications. It then tells
 * the node itself, then its parent, then the solution-wide broadcast, in that order.
 */
using System.Xml.Linq;

namespace BelroTra.ViewModels.TreeStructure;

internal abstract class ComponentBase : NodeBase, ISupportRename
{
    public static readonly XName NameXName = "Name";

    private string name_;
    private string? liveName_;
    private bool commitLiveNameRequired_;
    private string? extendedName_;

    protected ComponentBase(Models.NodeModel? model, INode parent, string defaultName)
        : base(model, parent, string.Empty)
    {
        // Both the committed and live names start from the value DefineAttribute returns for the
        // Name attribute and defaultName; the base gets an empty name because Name is overridden
        // here.
        name_ = liveName_ = model.DefineAttribute(NameXName, defaultName, true);
    }

    #region ISupportName API
    public override string Name => name_;

    /// <summary>
    /// Computed once and cached; CommitLiveName resets the cache to null so the next read
    /// recalculates from the new name.
    /// </summary>
    public override string ExtendedName => extendedName_ ??= CalculateExtendedName(name_);

    protected virtual string CalculateExtendedName(string name)
    {
        return name;
    }
    #endregion

    #region ISupportRename API

    public string? LiveName
    {
        get { return liveName_; }
        set
        {
            if (value == liveName_)
                return;
            liveName_ = value;
            RaisePropertyChanged(nameof(LiveName));
            // Typing the committed name back clears the flag, so a commit is pending only while
            // the live name differs.
            CommitLiveNameRequired = value != name_;
        }
    }

    public bool CommitLiveNameRequired
    {
        get { return commitLiveNameRequired_; }
        private set { this.UpdateProperty(ref commitLiveNameRequired_, value); }
    }

    public void CommitLiveName()
    {
        if (!commitLiveNameRequired_)
            return;
        string previousName = name_;
        name_ = liveName_!;
        extendedName_ = null;
        Model.SetAttribute(NameXName, name_);
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(ExtendedName));
        CommitLiveNameRequired = false;

        // Fire this first in case OnChildNameChanged recalculates the unique name of a sibling
        OnNameChanged(name_, previousName);
        (Parent as ISupportChildNameChanged)?.OnChildNameChanged(this, Name);
        // The previous name travels with the broadcast so listeners can match on the old value.
        Solution.OnNodeBroadcast(this, BroadcastOperation.Rename, new BroadcastRenameArgs(Name, previousName));
    }

    protected virtual void OnNameChanged(string? name, string? previousName)
    {
    }
    #endregion
}
