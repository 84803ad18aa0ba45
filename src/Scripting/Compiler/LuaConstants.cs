/*
 * String names of the functions exposed to Lua scripts, grouped by purpose, plus boolean and level
 * literals and an upper bound for delays. All are compile-time constants, so their values are
 * copied into every assembly that references them, and changing one requires rebuilding those
 * assemblies.
 */
namespace Scripting.Compiler;

internal static class LuaConstants
{
    public const string DelayFunc = "delay";
    
    public const string SwitchPageFunc = "switch_page";
    
    public const string StartTimerFunc = "start_timer";
    public const string StopTimerFunc = "stop_timer";
    
    /// <summary>
    /// Five property functions: set, update, set to the previous value, toggle and get.
    /// </summary>
    public const string SetPropertyFunc = "set_property";
    public const string UpdatePropertyFunc = "update_property";
    public const string SetPropertyPreviousFunc = "set_property_previous";
    public const string TogglePropertyFunc = "toggle_property";
    public const string GetPropertyFunc = "get_property";
    
    public const string FireActionFunc = "fire_action";
    
    /// <summary>
    /// Output functions set or pulse a port. The constant names read Ouput, while the string values
    /// read output.
    /// </summary>
    public const string SetOuputFunc = "set_output";
    public const string PulseOuputFunc = "pulse_output";
    
    /// <summary>
    /// Button appearance functions. The colour strings use British spelling, unlike the constant
    /// names.
    /// </summary>
    public const string ButtonSetVisualStateFunc = "button_set_visual_state";
    public const string ButtonResetVisualStateFunc = "button_reset_visual_state";
    public const string ButtonSetColorFunc = "button_set_colour";
    public const string ButtonSetAltColorFunc = "button_set_alt_colour";
    public const string ButtonUseAltFunc = "button_use_alt";
    public const string ButtonSetDimFunc = "button_set_dim";
    public const string ButtonSetBrightFunc = "button_set_bright";
    public const string ButtonSetOffFunc = "button_set_off";
    public const string ButtonSetMaxFunc = "button_set_max";
    public const string ButtonSetFlashFunc = "button_set_flash";
    
    /// <summary>
    /// Functions that drive a bar display: set and add to its value, move its slug, and flash.
    /// </summary>
    public const string BarSetValueFunc = "bar_set_value";
    public const string BarValueAddFunc = "bar_value_add";
    public const string BarMoveSlugFunc = "bar_move_slug";
    public const string BarSetFlashFunc = "bar_set_flash";
    
    
    public const string TrueLiteral = "true";
    public const string FalseLiteral = "false";
    
    public const string LowValue = "low";
    public const string HighValue = "high";
    
    /// <summary>
    /// The product equals one day counted in milliseconds.
    /// </summary>
    public const int MaximumDelay = 86400000; // 1000 * 60 * 60 * 24
}
