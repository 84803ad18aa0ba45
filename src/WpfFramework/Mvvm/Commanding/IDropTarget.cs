/*
 * Drop target that narrows the offered drag types and accepts the drop.
 */
namespace WpfFramework.Mvvm.Commanding;

internal interface IDropTarget
{
    DragType FilterDragType( IDraggable draggable, DragType dragType );
    void Drop( IDraggable draggable, DragType dragType );
}
