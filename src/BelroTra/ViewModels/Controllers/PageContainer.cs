/*
 * Holds a controller's pages, loaded from the "Pages" element, and keeps the page at index 0
 * marked as the default page. The constructor connects the model and then starts LoadChildren with
 * Create as the factory. Create turns only "Page" elements into PageDocuments. Pages created later
 * get a unique name built from the "Unnamed" or "Startup" base name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers;

internal class PageContainer : ContainerNode<PageDocument>
{
    #region XML Support

    private const string
        MyName = "Pages";

    private static readonly XName MyXName = "Pages";

    public static XName GetXName()
    {
        return MyXName;
    }

    #endregion

    public PageContainer(ControllerDocument controller, NodeModel parentModel, XElement element)
        : base(new NodeModel(MyXName, element), controller, MyName)
    {
        Model.InitAndConnect(this, parentModel);

        // Asynchronous operations like this should always be last in the constructor.
        LoadChildren(Create);
    }

    public IReadOnlyList<PageDocument> Pages
    {
        get
        {
            return Children;
        }
    }

    //
    // Overrides of ContainerNode<T>
    //

    protected override void OnChildInserted(int index, PageDocument child, int count)
    {
        base.OnChildInserted(index, child, count);
        // Only an insert at the front changes which page is the default.
        if (index != 0)
        {
            return;
        }

        child.DefaultPage = true;
        // The previous first page has moved to index 1 and loses its flag: inserting at 0 into two
        // pages gives a count of 3, and Children[1] is the old default.
        if (count > 1)
        {
            Children[1].DefaultPage = false;
        }
    }

    protected override void OnChildRemoved(int index, PageDocument child, int count)
    {
        base.OnChildRemoved(index, child, count);
        // When the first page is removed the new first page is promoted; a count of 0 means no
        // pages are left to promote.
        if ((index != 0) || (count == 0))
        {
            return;
        }

        Children[0].DefaultPage = true;
    }

    private PageDocument? Create(XElement element)
    {
        // Any other element name produces null instead of a page.
        if (element.Name != PageDocument.GetXName())
        {
            return null;
        }

        return new PageDocument(this, Model, element);
    }

    protected override Task<PageDocument> CreateAsync()
    {
        string name = SolutionSupport.GetUniqueName(PageDocument.GetDefaultName(), Children);
        // The page is built synchronously and wrapped in a completed task.
        return Task.FromResult<PageDocument>(new PageDocument(this, Model, name));
    }

    public PageDocument CreateStartupPage()
    {
        string name = SolutionSupport.GetUniqueName(PageDocument.GetStartupName(), Children);
        PageDocument page = new(this, Model, name);
        // If the page lands at index 0, OnChildInserted marks it as the default.
        AddChild(page);
        return page;
    }
}
