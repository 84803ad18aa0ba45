/*
 * Emits a two-argument Lua call for one button state flag. The same flag value selects both the
 * chip title and the Lua function name, and both Button and Enable are registered. The two
 * switches must list the same flags. Any flag other than 1, 8, 16 and 1024 throws
 * NotImplementedException while the title is built in the constructor.
 */
using BelroTra.ViewModels.Controllers;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

class ButtonEnableChip : ButtonBaseChip
{
    private readonly uint buttonFlag_;

    public ButtonEnableChip(SnippetGroup group,
                            ControllerDocument controller,
                            uint buttonFlag) : base(controller.ControllerDesc, group, GetTitle(buttonFlag))
    {
        buttonFlag_ = buttonFlag;

        SetParameters(buttonParameter_, enableParameter_);
    }

    private static string GetTitle(uint buttonFlag)
    {
        return buttonFlag switch
        {
            1    => "Use Alt (Colour)",
            16   => "Set Dim",
            8    => "Set Bright",
            1024 => "Set Off",
            _    => throw new NotImplementedException()
        };
    }

    protected override string OnGetLuaSnippet()
    {
        var altColor = buttonFlag_ switch
        {
            1    => "button_use_alt",
            16   => "button_set_dim",
            8    => "button_set_bright",
            1024 => "button_set_off",
            _    => throw new NotImplementedException()
        };
        string buttonRaw = ButtonValue;
        // The state is the raw "true" or "false" text of the Enable parameter.
        string state = EnableValue;

        return $"{altColor}({buttonRaw}, " +
               $"{state})\n";
    }
}
