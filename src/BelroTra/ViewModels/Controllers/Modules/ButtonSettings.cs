/*
 * Holds the button repeat delay and repeat interval for a controller, keeping each in a field that
 * mirrors an attribute on the controller's model node. The constructor defines both attributes
 * with their defaults and validators and seeds the fields from what that call returns. Each setter
 * validates, ignores an unchanged value, writes the attribute and then raises PropertyChanged. The
 * node cannot be deleted by the user.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules;

[DisplayName("")]  // Causes NodeTreeItem to display only the title
internal class ButtonSettings: NodeBase, IDocumentNode
{
    private static readonly XName RepeatDelayXName = "RepeatDelay";

    private static readonly XName RepeatIntervalXName = "RepeatInterval";

    private const string MyName = "Button Settings";

    private const int RepeatDelayDefault = 500;

    private const int RepeatIntervalDefault = 100;
    
    private const int MinimumRepeatInterval = 100;

    public ButtonSettings(SettingsModules parent, ControllerDocument controller,
        NodeModel controllerModel): base(controllerModel, parent, MyName)
    {
        Controller = controller;
        // The value returned here becomes the starting field value; the validator is passed
        // alongside the default of 500.
        repeatDelay_ = Model.DefineAttributeSetDefault(
            RepeatDelayXName, RepeatDelayDefault, ValidateRepeatDelay);
        repeatInterval_ = Model.DefineAttributeSetDefault(
            RepeatIntervalXName, RepeatIntervalDefault, ValidateRepeatInterval);
    }

    public ControllerDocument Controller
    {
        get;
    }

    public override bool UserCanDelete
    {
        get
        {
            return false;
        }
    }

    private int repeatDelay_;

    public int RepeatDelay
    {
        get
        {
            return repeatDelay_;
        }
        set
        {
            // Anything below MinimumRepeatInterval throws: 99 is rejected, 100 is accepted.
            if (!ValidateRepeatDelay(value))
                throw new ArgumentOutOfRangeException(nameof(value));
            // An unchanged value returns before the attribute write, so no model change and no
            // notification happen.
            if (value == repeatDelay_)
                return;
            repeatDelay_ = value;
            Model.SetAttribute(RepeatDelayXName, value);
            RaisePropertyChanged("RepeatDelay");
        }
    }

    /// <summary>
    /// The delay has the same 100 floor as the interval, so the default of 500 passes and 50 does
    /// not.
    /// </summary>
    public static bool ValidateRepeatDelay(int value)
    {
        return value >= MinimumRepeatInterval;
    }

    private int repeatInterval_;

    public int RepeatInterval
    {
        get
        {
            return repeatInterval_;
        }
        set
        {
            // Same rule as the delay: 100 or more, so the default of 100 sits exactly on the
            // floor.
            if (!ValidateRepeatInterval(value))
                throw new ArgumentOutOfRangeException(nameof(value));
            if (value == repeatInterval_)
                return;
            repeatInterval_ = value;
            Model.SetAttribute(RepeatIntervalXName, value);
            RaisePropertyChanged("RepeatInterval");
        }
    }

    public static bool ValidateRepeatInterval(int value)
    {
        return value >= MinimumRepeatInterval;
    }
}
