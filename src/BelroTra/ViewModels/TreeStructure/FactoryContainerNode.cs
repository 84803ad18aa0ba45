/*
 * Creates children through a form: CreateAsync builds a blueprint, exposes it as FactoryBlueprint
 * while the child-factory form is shown, then clears it and builds the child only when the form
 * returns true. A non-null FactoryBlueprint means a form is already open, so a second request
 * returns null and adds nothing.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal abstract class FactoryContainerNode<TChildType, TFactoryBlueprintType>
    : ContainerNode<TChildType>, IChildFactory
    where TChildType : class, INode
    where TFactoryBlueprintType : class
{
    public FactoryContainerNode(Models.NodeModel model, INode parent, string title) : base(model, parent, title)
    {
    }

    #region IChildFactory API
    object? IChildFactory.FactoryBlueprint => FactoryBlueprint;

    public TFactoryBlueprintType? FactoryBlueprint { get; private set; }

    async Task<INode> IChildFactory.FactoryCreateChildAsync(bool bringToFront) => (INode)await CreateChildAsync(bringToFront);
    #endregion

    protected sealed override async Task<TChildType?> CreateAsync()
    {
        if (FactoryBlueprint is not null)
            return null;
        var blueprint = GetFactoryBlueprint();
        FactoryBlueprint = blueprint;
        RaisePropertyChanged(nameof(FactoryBlueprint));
        var show = await this.ShowChildFactoryFormAsync();
        // Cleared whether the form was accepted or cancelled.
        FactoryBlueprint = null;
        RaisePropertyChanged(nameof(FactoryBlueprint));
        if (!show)
            return null;
        // The local blueprint is used because the property has already been cleared.
        return FactoryCreate(blueprint);
    }

    protected abstract TFactoryBlueprintType GetFactoryBlueprint();

    protected abstract TChildType FactoryCreate(TFactoryBlueprintType blueprint);
}
