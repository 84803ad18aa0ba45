/*
 * A leaf node that refers to a page of the enclosing controller by name, storing that name as an
 * attribute (the given XName) on the parent's model. On load it resolves the name against the
 * controller's PageContainer pages. Later node notifications bind a page added under that name,
 * clear the reference when the page is removed, or follow a rename. While the name is unset or
 * unresolved it holds an error message and counts one error on its parent. An optional callback is
 * told about every page change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers;

internal sealed class PagePointer: NodeLeaf
{
    public delegate void Callback(PageDocument? page);

    public PagePointer(INode parent, NodeModel parentModel, XName xname, Callback? callback = null)
        : base(parent)
    {
        parentModel_ = parentModel;
        xname_ = xname;
        callback_ = callback;

        // The stored page name, or null when the attribute is absent, seeds the field.
        pageName_ = parentModel.DefineAttributeSetDefault(xname, (string?)null, true);
    }

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);
        // The error is set before the lookup. If no page matches, SetPage(null) returns early
        // because page_ is already null, so "Unable to locate page" stays in place.
        UpdateErrorMessage();

        PageContainer container = SolutionSupport.GetAncestorOrSelf<ControllerDocument>(Parent).PageContainer;
        CandidatePages = container.Pages;

        // SetPage is called without updating the name, so a failed lookup keeps the stored name
        // for a later OnNodeAdded.
        if (PageName != null)
            SetPage(CandidatePages.FirstOrDefault(page => page.Name == PageName));
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);
        ErrorMessage = null;
    }

    protected override void OnNodeAdded(INode node, bool renameAdd)
    {
        base.OnNodeAdded(node, renameAdd);
        // A page is only bound when a name is stored but no page has been found yet.
        if ((Page != null) || (PageName == null))
            return;
        
        PageDocument? page = node as PageDocument;
        if ((page != null) && (page.Name == PageName))
            SetPage(page);
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);
        // The name is kept, so removing the page changes the error to "Unable to locate page"
        // rather than "Page not set".
        if (node == Page)
            SetPage(null);
    }

    protected override void OnNodeRenamed(INode node, string name, string previousName)
    {
        base.OnNodeRenamed(node, name, previousName);
        if (node == Page)
            PageName = name;
    }

    private readonly NodeModel parentModel_;
    private readonly XName xname_;
    private readonly Callback? callback_;

    private PageDocument? page_;

    public PageDocument? Page
    {
        get
        {
            return page_;
        }
        set
        {
            // Setting the page from outside also rewrites the stored name; setting null clears it,
            // which leads to "Page not set".
            SetPage(value, true);
        }
    }

    private void SetPage(PageDocument? page, bool updatePageName = false)
    {
        if (page == page_)
            return;

        page_ = page;
        if (updatePageName)
            PageName = page != null ? page.Name : null;
        // The callback runs before the error update and the "Page" notification.
        if (callback_ != null)
            callback_.Invoke(page);
        UpdateErrorMessage();
        RaisePropertyChanged("Page");
    }

    private string? pageName_;

    public string? PageName
    {
        get
        {
            return pageName_;
        }
        private set
        {
            if (value == pageName_)
                return;

            pageName_ = value;
            parentModel_.SetAttribute(xname_, value);
            RaisePropertyChanged("PageName");
        }
    }

    private IReadOnlyList<PageDocument> candidatePages_ = Array.Empty<PageDocument>();

    public IReadOnlyList<PageDocument> CandidatePages
    {
        get
        {
            return candidatePages_;
        }
        private set
        {
            if (value == candidatePages_)
                return;

            candidatePages_ = value;
            RaisePropertyChanged("CandidatePages");
        }
    }

    private string? errorMessage_;

    public string? ErrorMessage
    {
        get
        {
            return errorMessage_;
        }
        private set
        {
            if (value == errorMessage_)
                return;

            string? oldMessage = errorMessage_;
            errorMessage_ = value;
            // The parent's error count changes only when a message appears or disappears;
            // replacing one message with another leaves it as it is.
            if (oldMessage == null)
                ((INodeErrorAPI)Parent).AddError(StatusLevel.Error, 1);
            if (errorMessage_ == null)
                ((INodeErrorAPI)Parent).RemoveError(StatusLevel.Error, 1);
            RaisePropertyChanged("ErrorMessage");
        }
    }

    private void UpdateErrorMessage()
    {
        if (PageName == null)
        {
            ErrorMessage = "Page not set";
            return;
        }

        if (Page == null)
        {
            ErrorMessage = "Unable to locate page: " + PageName;
            return;
        }

        ErrorMessage = null;
    }
}
