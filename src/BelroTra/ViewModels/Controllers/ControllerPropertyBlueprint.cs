/*
 * Holds the user's choices for a new controller property before ControllerPropertyContainer
 * creates it: the kind, the range bounds and step, and comma-separated state names. Every setter
 * goes through UpdateProperty, and the base receives the default name and the existing siblings.
 */
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;

namespace BelroTra.ViewModels.Controllers;

internal sealed class ControllerPropertyBlueprint :
    FactoryBlueprint
{
    public ControllerPropertyBlueprint(IReadOnlyCollection<ISupportName> siblings) :
        base(ControllerProperty.GetDefaultName(), siblings)
    {
        // The default is a state property with four states, and the range fields hold 0 to 100 in
        // steps of 1 in case Range is chosen.
        prototypeType_ = PrototypeType.State;
        rangeMin_ = 0.0;
        rangeMax_ = 100.0;
        rangeStep_ = 1.0;
        // Later split on commas and trimmed by ControllerPropertyContainer.
        states_ = "On, Off, Warming, Cooling";
    }

    public PrototypeType PrototypeType
    {
        get => prototypeType_;
        set => this.UpdateProperty(ref prototypeType_, value);
    }
    private PrototypeType prototypeType_;

    public double RangeMin
    {
        get => rangeMin_;
        set => this.UpdateProperty(ref rangeMin_, value);
    }
    private double rangeMin_;

    public double RangeMax
    {
        get => rangeMax_;
        set => this.UpdateProperty(ref rangeMax_, value);
    }
    private double rangeMax_;

    public double RangeStep
    {
        get => rangeStep_;
        set => this.UpdateProperty(ref rangeStep_, value);
    }
    private double rangeStep_;

    public string States
    {
        get => states_;
        set => this.UpdateProperty(ref states_, value);
    }
    private string states_;
}
