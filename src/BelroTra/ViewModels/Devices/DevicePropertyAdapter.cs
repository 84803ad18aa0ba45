/*
 * Presents one driver property of a device as an IProperty. It holds the current value and
 * announces each change to the owning solution as a ValueChanged broadcast. The value starts from
 * the property's prototype, each assignment is checked against that prototype, and a lock drops
 * any assignment made to the same property while its broadcast is still running.
 */
using System;
using System.ComponentModel;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Devices
{
    [DisplayName("Property")]
    internal sealed class DevicePropertyAdapter : IProperty
    {
        public DevicePropertyAdapter(DeviceDocument device, DeviceProperty driverProperty)
        {
            // The solution is looked up once, when the adapter is created.
            Solution = SolutionSupport.GetSolution(device);
            
            Device = device;
            DriverProperty = driverProperty;

            var prototype = driverProperty.Prototype;
            value_ = new PropertyValue(prototype);
        }

        private SolutionDocument Solution { get; }

        public string? Section => DriverProperty.Section;
        public string Name => DriverProperty.Name;

        public DeviceDocument Device { get; }
        public DeviceProperty DriverProperty { get; }

        #region IProperty

        public IControlNode ControlNode => Device;

        public Prototype Prototype => DriverProperty.Prototype;
        public PrototypeType GetPrototypeType() => Prototype.PrototypeType;

        private PropertyValue value_;

        private bool valueUpdateLocked_;

        public PropertyValue Value
        {
            get { return value_; }
            set
            {
                // An equal value causes no broadcast.
                if (value == value_)
                    return;

                // An invalid value throws even while a broadcast is running.
                if (!Prototype.ValidateValue(value))
                    throw new InvalidOperationException();

                // A handler that sets this same property again is logged and ignored, so the outer
                // assignment keeps its value.
                if (valueUpdateLocked_)
                {
                    AppLog.Append($"Cyclic update of {this.GetGlobalName()} detected");
                    return;
                }

                // The lock is released even if a broadcast handler throws.
                valueUpdateLocked_ = true;
                try
                {
                    value_ = value;
                    Solution.OnNodeBroadcast(Device, 
                                             BroadcastOperation.ValueChanged, 
                                             new BroadcastValueChangedArgs(this, value_));
                }
                finally
                {
                    valueUpdateLocked_ = false;
                }
            }
        }

        /// <summary>
        /// Relies on an implicit conversion from double, and below from string, to PropertyValue,
        /// and goes through the same checks and broadcast.
        /// </summary>
        public void SetValue(double number) => Value = number;

        public void SetValue(string state) => Value = state;
        
        #endregion
    }
}
