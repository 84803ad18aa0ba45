/*
 * Named elements tied to a control node and a section. Properties add a prototype and a value set
 * from a number or a state name.
 */
using Scripting.DeviceDrivers;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.ControlNodes;

// Base interface for Action and Property
internal interface IElement: ISupportName
{
    IControlNode ControlNode { get; }
    string Section { get; }
}

internal interface IProperty: IElement, ISupportName
{
    Prototype Prototype { get; }
    PrototypeType GetPrototypeType();
    
    PropertyValue Value { get; set; }
    void SetValue(double number);
    void SetValue(string state);
}
