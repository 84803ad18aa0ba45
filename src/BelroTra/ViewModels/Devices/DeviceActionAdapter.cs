/*
 * Wraps a device driver action so it can serve as a tree action and be invoked from script.
 * Section and Name are read through from the driver action, the owning device is the control node,
 * and the invoke snippet is generated from the device name and the action name.
 */
using System.ComponentModel;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Devices
{
    [DisplayName("Action")]
    internal record DeviceActionAdapter : IAction, IInvokeFromScript
    {
        public DeviceActionAdapter(DeviceDocument device, global::Scripting.DeviceDrivers.DeviceAction driverAction)
        {
            Device = device;
            DriverAction = driverAction;
        }

        public string Section => DriverAction.Section;
        public string Name => DriverAction.Name;

        public DeviceDocument Device { get; }

        public global::Scripting.DeviceDrivers.DeviceAction DriverAction { get; }

        public IControlNode ControlNode => Device;

        public string GetInvokeSnippet()
        {
            return global::Scripting.Compiler.LuaGenerator.GetFireActionSnippet(Device.Name, Name);
        }
    }
}
