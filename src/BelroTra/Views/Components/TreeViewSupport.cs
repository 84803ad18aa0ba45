/*
 * Clears a TreeView's selection by finding the TreeViewItem generated for the selected data item
 * and unselecting it. The lookup first asks the tree's own container generator, then searches
 * depth-first through each realized item's generator. An item whose container has not been
 * generated, such as one in an unexpanded or virtualized branch, cannot be found, and the
 * selection then stays as it is.
 */
namespace BelroTra.Views.Components
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    internal static class TreeViewSupport
    {
        public static void DeselectSelectionItem(TreeView treeView)
        {
            // An empty selection leaves the tree unchanged.
            if (treeView.SelectedItem is object selectedItem)
            {
                if (ContainerFromItem(treeView, selectedItem) is TreeViewItem selectedContainer)
                {
                    // TreeView.SelectedItem has no setter, so clearing IsSelected on the container
                    // is how the selection is removed.
                    selectedContainer.IsSelected = false;
                }
            }
        }

        private static TreeViewItem? ContainerFromItem(TreeView treeView, object item)
        {
            ItemContainerGenerator containerGenerator = treeView.ItemContainerGenerator;
            TreeViewItem? container = (TreeViewItem?)containerGenerator.ContainerFromItem(item);
            if (container != null)
            {
                return container;
            }
            return ContainerFromItem(containerGenerator, treeView.Items, item);
        }

        private static TreeViewItem? ContainerFromItem(ItemContainerGenerator parentGenerator, ItemCollection parentItems, object item)
        {
            foreach (object childItem in parentItems)
            {
                TreeViewItem? parentContainer = (TreeViewItem?)parentGenerator.ContainerFromItem(childItem);
                if (parentContainer == null)
                {
                    // A child without a generated container ends the search at this level and
                    // returns null to the caller, which moves on to its own next sibling.
                    return null;
                }

                ItemContainerGenerator containerGenerator = parentContainer.ItemContainerGenerator;
                TreeViewItem? container = (TreeViewItem?)containerGenerator.ContainerFromItem(item);
                if (container != null)
                {
                    return container;
                }
                container = ContainerFromItem(containerGenerator, parentContainer.Items, item);
                if (container != null)
                {
                    return container;
                }
            }

            return null;
        }
    }
}
