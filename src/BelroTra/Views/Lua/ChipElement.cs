using System.Windows;
using WpfFramework.Controls;

namespace BelroTra.Views.Lua;
class ChipElement : UserControlEx
{
    /// <summary>
    /// Inherited attached property, so every chip nested below the element that sets it sees the
    /// same LuaEditor.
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
