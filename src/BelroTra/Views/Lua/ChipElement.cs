/*
 * Base for chip editor views that turns a bubbling ChipClick event into a snippet insertion. The
 * LuaEditor is stored in an inherited attached property, so an editor set on an outer element
 * reaches every nested ChipElement.
 */
using System.Windows;
using WpfFramework.Controls;

namespace BelroTra.Views.Lua;
class ChipElement : UserControlEx
{
    /// <summary>
    /// Raised by a chip's insert action with the chip's Lua; the nearest ChipElement above it gives
    /// the Lua to its ScriptEditor.
    /// </summary>
    public static readonly RoutedEvent ChipClickEvent = EventManager.RegisterRoutedEvent(
        "ChipClick", RoutingStrategy.Bubble, typeof(ChipClickEventHandler), typeof(ChipElement));

    static ChipElement()
    {
        // A class handler runs on every ChipElement the event bubbles through, with sender being
        // that element.
        EventManager.RegisterClassHandler(typeof(ChipElement), ChipClickEvent, new ChipClickEventHandler(OnChipClick));
    }

    private static void OnChipClick(object sender, ChipClickEventArgs e)
    {
        var editor = ((ChipElement)sender).ScriptEditor;
        // With no editor here the event stays unhandled and keeps bubbling to the next ChipElement
        // above.
        if (editor == null)
            return;

        editor.InsertSnippet(e.Snippet);
        e.Handled = true;
    }

    /// <summary>
    /// Inherits makes descendants resolve this value from the nearest ancestor that sets it.
    /// </summary>
    public static readonly DependencyProperty ScriptEditorProperty = DependencyProperty.RegisterAttached(
        nameof(ScriptEditor), typeof(LuaEditor), typeof(ChipElement),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public LuaEditor? ScriptEditor
    {
        get { return (LuaEditor?)GetValue(ScriptEditorProperty); }
        set { SetValue(ScriptEditorProperty, value); }
    }
}
