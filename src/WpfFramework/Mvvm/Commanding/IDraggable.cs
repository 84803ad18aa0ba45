/*
 * Objects that report which drag operations they allow.
 */
namespace WpfFramework.Mvvm.Commanding;

internal interface IDraggable
{
    DragType GetDragType();
}
