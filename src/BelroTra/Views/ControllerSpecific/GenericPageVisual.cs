/*
 * Shows the page view that belongs to a page's controller type. It looks up the type registered
 * against IPageVisual for the page's ancestor ControllerDocument and creates it through the base
 * class's CreateChild. A Page set before initialization is handled once in OnInitialized. Later
 * changes regenerate the child, or remove it when the page is null.
 */
using System.Windows;
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;
using WpfFramework.Utilities.Enums;

namespace BelroTra.Views.ControllerSpecific;

internal class GenericPageVisual : DynamicControlBase
{
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
        nameof(Page), typeof(PageDocument), typeof(GenericPageVisual),
        new PropertyMetadata(null, PagePropertyChanged)
    );

    public GenericPageVisual()
    {
    }

    protected override void OnInitialized(System.EventArgs e)
    {
        base.OnInitialized(e);

        var page = Page;
        if (page == null)
        {
            // Without a page there is nothing to build; a later Page assignment creates the child,
            // because IsInitialized is true by then.
            return;
        }

        GenerateChild(page);
    }

    /// <summary>
    /// This override is empty, so data-context changes create or remove nothing here; only the Page
    /// property does.
    /// </summary>
    protected override void OnDataContextChanged(object dataContext)
    {
    }

    public PageDocument Page
    {
        get => (PageDocument)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    private static void PagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var page = (GenericPageVisual)d;
        // Before initialization nothing is built here; OnInitialized reads Page at that point.
        if (page.IsInitialized)
        {
            var newPage = e.NewValue as PageDocument;

            if (newPage != null)
            {
                page.GenerateChild(newPage);
            }
            else
            {
                page.RemoveChild();
            }
        }
    }

    private void GenerateChild(PageDocument page)
    {
        var controller = page.GetAncestor<ControllerDocument>();
        // The lookup is told not to throw, so a controller with no registered page view gives
        // null, and any existing child is then removed.
        var childType = MvvmHelper.GetServiceType(controller, typeof(IPageVisual), NullResult.DontThrow);
        if (childType != null)
        {
            CreateChild(childType, page);
        }
        else
        {
            RemoveChild();
        }
    }
}
