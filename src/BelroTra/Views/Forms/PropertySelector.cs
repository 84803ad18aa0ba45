/*
 * View model for a two-step property picker. The selection list starts as all of the solution's
 * control nodes. Choosing a node replaces the list with that node's properties, and the path shows
 * the node name. Choosing a property records it and shows its global reference. Clearing the path
 * returns to the node list. UpdatePointer copies the chosen property into the pointer given at
 * construction.
 */
using System.Collections.Generic;
using System.Linq;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using Scripting.DeviceDrivers;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms;

internal sealed class PropertySelector : ObservableObject
{
    private readonly SolutionDocument solution_;
    private readonly PropertyPointer pointer_;
    private readonly PrototypeType filter_;
    private IProperty property_;
    private bool validSelection_;
    private string path_;

    public PropertySelector(SolutionDocument solution, string caption) : this(solution, null, caption)
    {
    }

    public PropertySelector(PropertyPointer pointer, string caption)
        : this(pointer.Solution, pointer, caption)
    {
    }

    private PropertySelector(SolutionDocument solution, PropertyPointer pointer, string caption)
    {
        solution_ = solution;
        pointer_ = pointer;
        // A pointer's prototype filter narrows the property list. Without a pointer, or with
        // Undefined, every property is listed.
        filter_ = pointer?.PropertyFilter ?? PrototypeType.Undefined;

        property_ = null;

        Caption = caption;

        var allNodes = solution.GetControlNodes();
        SelectionSource = allNodes.ToList();
    }

    public string Caption { get; }

    public IProperty Property
    {
        get { return property_; }
        private set { UpdateProperty(ref property_, value); }
    }

    public bool ValidSelection
    {
        get { return validSelection_; }
        private set { UpdateProperty(ref validSelection_, value); }
    }

    public void UpdatePointer()
    {
        if (property_ == null)
        {
            // Calling UpdatePointer requires that a property was selected first.
            throw new System.InvalidOperationException();
        }

        if (pointer_ != null)
        {
            pointer_.Property = property_;
        }
    }

    public string Path
    {
        get { return path_ ?? string.Empty; }
        set
        {
            // The path is display-only: the setter accepts only an empty value and uses it to
            // reset the selection, so any other value throws.
            if (!string.IsNullOrEmpty(value))
            {
                throw new System.InvalidOperationException();
            }

            path_ = null;
            RaisePropertyChanged(nameof(Path));
            Property = null;
            ValidSelection = false;
            SetSelectionSource();
        }
    }

    public IReadOnlyList<object> SelectionSource { get; private set; }

    private void SetSelectionSource(IControlNode controlNode = null)
    {
        if (controlNode == null)
        {
            IEnumerable<IControlNode> allNodes = solution_.GetControlNodes();
            SelectionSource = allNodes.ToList();
        }
        else
        {
            // The list now holds IProperty items, so the next Select call through the list picks a
            // property.
            SelectionSource = filter_ != PrototypeType.Undefined
                ? controlNode.GetProperties().Where(property => property.GetPrototypeType() == filter_).ToList()
                : controlNode.GetProperties().ToList();
        }

        RaisePropertyChanged(nameof(SelectionSource));
    }

    public void Select(object @object)
    {
        if (@object is IProperty property)
        {
            Property = property;
            ValidSelection = true;
            // path_ is set directly because the Path setter only accepts the empty reset value.
            path_ = property.GetGlobalRef();
            RaisePropertyChanged(nameof(Path));
        }
        else
        {
            // Anything that is not an IProperty must be an IControlNode, or this cast throws.
            var controlNode = (IControlNode)@object;
            // Choosing a node marks the selection invalid until one of its properties is chosen.
            ValidSelection = false;
            SetSelectionSource(controlNode);
            path_ = controlNode.Name;
            RaisePropertyChanged(nameof(Path));
        }
    }
}
