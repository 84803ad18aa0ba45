using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
namespace WpfFramework.Controls.Helpers;
internal static class ControlHelper {
  /// <summary>
  /// Finds the closest visual parent of the specified reference object that is of the specified type.
  /// </summary>
  /// <typeparam name="T">The type of ancestor to locate.</typeparam>
  /// <param name="reference">The reference object from which to locate a visual ancestor.</param>
  /// <returns>The closest instance of <typeparamref name="T"/> in the visual tree, or <see langword="null"/> if
  /// no ancestor of type <typeparamref name="T"/> exists above the given reference object.</returns>
  /// <remarks>
  /// This extension method is a workaround for VisualTreeHelper.GetParent() which will not traverses popups.
  /// </remarks>
  public static T? FindVisualAncestor<T>(this DependencyObject reference) where T : DependencyObject {
    // Starts from the parent, so the reference itself never matches even when it is of type T.
    for (DependencyObject? current = VisualTreeHelper.GetParent(reference)
        ; current != null; current = GetParent(current)) {

      if (current is T result) {
        return result;
      }
    }

    return null;

    static DependencyObject? GetParent(DependencyObject reference) {
      // When there is no visual parent, only a logical parent that is a Popup is followed, so the
      // walk can leave popup content and reach the popup's owner tree.
      return VisualTreeHelper.GetParent(reference) ?? LogicalTreeHelper.GetParent(reference) as Popup;
    }
  }

  public static bool IsVisualAncestorOf(this DependencyObject reference, DependencyObject descendent) {
    return descendent.IsVisualDescendentOf(reference);
  }

  public static bool IsVisualDescendentOf(this DependencyObject reference, DependencyObject ancestor) {
    // Starts from the reference itself, so an element counts as its own descendant.
    for (DependencyObject? current = reference; current != null; current = GetParent(current)) {
      if (current == ancestor) {
        return true;
      }
    }

    return false;

    static DependencyObject? GetParent(DependencyObject reference) {
      return VisualTreeHelper.GetParent(reference) ?? LogicalTreeHelper.GetParent(reference) as Popup;
    }
  }

  public static IEnumerable<T> FindChildDataContext<T>(this FrameworkElement element) {
    return FindChildDataContext<T>(element, element.DataContext);
  }

  /// <summary>
  /// The search stops descending at the first element whose DataContext differs from its parent's
  /// and is a T; inherited contexts are skipped, and nested ones below a match are not returned.
  /// </summary>
  private static IEnumerable<T> FindChildDataContext<T>(FrameworkElement element, object parentDataContext) {
    object dataContext = element.DataContext;
    if (dataContext != parentDataContext && dataContext is T result) {
      yield return result;
    } else {
      int count = VisualTreeHelper.GetChildrenCount(element);
      int i = 0;
      while (i < count) {
        if (VisualTreeHelper.GetChild(element, i) is FrameworkElement child) {
          foreach (T item in FindChildDataContext<T>(child, dataContext)) {
            yield return item;
          }
        }
        i++;
      }
    }
  }


}
