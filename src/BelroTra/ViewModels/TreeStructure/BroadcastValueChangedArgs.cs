/*
 * Carries the changed property and its new value for a ValueChanged broadcast, unpacked into
 * OnNodeValueChanged.
 */
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.ViewModels.TreeStructure;

internal record BroadcastValueChangedArgs(IProperty? Property, PropertyValue Value) : BroadcastArgs;
