using System.ComponentModel;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels;

/// <summary>
/// Lists the nodes that report an error, a warning or a message, one record each.
/// </summary>
[DisplayName("Status")]
internal sealed class SolutionStatus : NodeBase, IEditorNode
{
    private const string MyName = "Status";

    private readonly NotifyingList<StatusRecord> records_ = new();

    public SolutionStatus(SecondaryEditorContainer parent) : base(parent, MyName)
    {
        Records = new ObservableList<StatusRecord>(records_);
    }

    public IObservableReadOnlyList<StatusRecord> Records { get; }

    /// <summary>
    /// Adds a record for the node, or replaces its record when the node has one already.
    /// </summary>
    public void AddRecord(INode node, StatusLevel level)
    {
        var record = new StatusRecord(node, level);
        var index = records_.IndexOf(existing => existing.Node == node);
        if (index == -1)
            records_.Add(record);
        else
            records_[index] = record;
    }

    public void RemoveRecord(INode node)
    {
        var index = records_.IndexOf(existing => existing.Node == node);
        if (index != -1)
            records_.RemoveAt(index);
    }
}

/// <summary>
/// A node's status: its level and the text shown for it.
/// </summary>
internal sealed record StatusRecord(INode Node, StatusLevel Level)
{
    public string Text => Node.GetTypePlusName();
}
