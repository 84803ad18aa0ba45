/*
 * Adds child creation to a section node: CreateChildAsync asks the derived CreateAsync for a new
 * child, attaches it with AddChild and, when asked and the container is Loaded, brings it to the
 * front in the solution. A null result from CreateAsync adds nothing and is passed back to the
 * caller.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal abstract class ContainerNode<TChildType> : SectionNode<TChildType>, IContainerNode
    where TChildType : class, INode
{
    public ContainerNode(Models.NodeModel model, INode parent, string name) : base(model, parent, name)
    {
    }

    #region IContainerNode API
    async Task<INode> IContainerNode.CreateChildAsync(bool bringToFront) => (INode)await CreateChildAsync(bringToFront);

    void IContainerNode.RemoveChild(INode child) => RemoveChild((TChildType)child);
    #endregion

    protected abstract Task<TChildType?> CreateAsync();

    public TChildType CreateChild(bool bringToFront = true)
    {
        // Blocks on the async path; a null child, meaning creation was declined, becomes an
        // InvalidOperationException.
        var result = CreateChildAsync(bringToFront).Result;
        return result ?? throw new InvalidOperationException();
    }

    public async Task<TChildType?> CreateChildAsync(bool bringToFront = true)
    {
        var child = await CreateAsync();
        if (child is not null)
        {
            AddChild(child);
            if (bringToFront && LoadState == LoadState.Loaded)
                Solution.BringToFront(child, true);
        }

        return child;
    }
}
