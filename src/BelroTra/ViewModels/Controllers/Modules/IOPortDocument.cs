/*
 * Represents one IO port of a controller. Its mode (Input or Output) and default level (Low or
 * High) are stored as string attributes. It also holds an event handler section with handlers
 * named "High" and "Low". Switching the mode to Input clears the stored level, switching to Output
 * writes the level kept in memory, and either change is then broadcast to the solution. The
 * display name comes from the port number.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    [DisplayName]
    class IOPortDocument : ComponentBase, IHaveEventHandlers
    {
        /// <summary>
        /// This is public so that IOPortContainer can recognise port elements when loading.
        /// </summary>
        public static readonly XName MyXName = "IOPort";
        private static readonly XName ModeXName = "Mode";
        private static readonly XName DefaultLevelXName = "Default";

        /// <summary>
        /// Indexed by port number, which starts at 1, so entry 0 is empty; a port number above 4
        /// falls outside this array and gets a name of the same form.
        /// </summary>
        private static readonly string[] MyDefaultNames = new string[]
        {
            string.Empty,
            "IO #1", "IO #2", "IO #3", "IO #4"
        };

        private static readonly string InputMode = "Input";
        private static readonly string OutputMode = "Output";

        private static readonly string LowLevel = "Low";
        private static readonly string HighLevel = "High";

        /// <summary>
        /// The order matters: GetHighEventHandler reads index 0 and GetLowEventHandler reads index
        /// 1.
        /// </summary>
        private static readonly string[] EventHandlerNames = new string[]{
            "High", "Low"
        };

        private IOPortMode mode_;
        private IOPortLevel defaultLevel_;

        /// <summary>
        /// Port 3 gets "IO #3" from the table. Port 7 is past the table and gets "IO #7" by
        /// concatenation.
        /// </summary>
        public IOPortDocument(IOPortContainer parent, NodeModel parentModel, int portNumber, XElement? element)
            : base(new NodeModel(MyXName, element), parent, portNumber < MyDefaultNames.Length ? MyDefaultNames[portNumber] : "IO #" + portNumber)
        {
            Model.InitAndConnect(this, parentModel);

            PortNumber = portNumber;

            // Mode
            String? mode = Model.DefineAttributeSetDefault(ModeXName, InputMode);
            // Only the exact ordinal text "Output" selects Output. Any other stored value, such as
            // "output", falls back to Input.
            mode_ = mode != null && mode.Equals(OutputMode, StringComparison.Ordinal) ?
                IOPortMode.Output :
                IOPortMode.Input;

            // DefaultLevel
            String? level = Model.DefineAttributeSetDefault(DefaultLevelXName, LowLevel);
            // Likewise, only the exact text "High" selects High; anything else gives Low.
            defaultLevel_ = level != null && level.Equals(HighLevel, StringComparison.Ordinal) ?
                IOPortLevel.High :
                IOPortLevel.Low;

            // EventHandlerContainer
            EventHandlerSection = new EventHandlerSection(this, Model, Model.GetChildElement(EventHandlerSection.GetXName()), EventHandlerNames);
            AddChild(EventHandlerSection);
        }

        public override bool UserCanDelete => false;

        /// <summary>
        /// Appends the port number unless the name already ends with it. For port 2, "Pump" becomes
        /// "Pump [#2]", while the default "IO #2" is left as it is.
        /// </summary>
        protected override string CalculateExtendedName(string name)
        {
            string appendedName = "#" + PortNumber;
            if (name.EndsWith(appendedName, StringComparison.Ordinal))
                return name;

            return name + " [" + appendedName + "]";
        }

        public int PortNumber { get; }

        public IOPortMode Mode
        {
            get => mode_;
            set
            {
                if (value == mode_)
                    return;

                mode_ = value;

                // Enum values outside the two known modes throw rather than write an unknown
                // string.
                Model.SetAttribute(ModeXName, value switch
                {
                    IOPortMode.Input => InputMode,
                    IOPortMode.Output => OutputMode,
                    _ => throw new NotImplementedException(),
                });

                RaisePropertyChanged("Mode");

                // The attribute is cleared, but defaultLevel_ is kept. A later switch back to
                // Output therefore writes the remembered level again.
                if (value == IOPortMode.Input)
                    Model.ClearAttribute(DefaultLevelXName);
                else
                    Model.SetAttribute(DefaultLevelXName, DefaultLevel switch
                    {
                        IOPortLevel.Low => LowLevel,
                        IOPortLevel.High => HighLevel,
                        _ => throw new NotImplementedException(),
                    });
                // The broadcast is sent after the model is updated, so receivers see the new mode
                // and level attributes.
                Solution.OnNodeBroadcast(this, BroadcastOperation.Changed, BroadcastArgs.Empty);
            }
        }

        public IOPortLevel DefaultLevel
        {
            get => defaultLevel_;
            set
            {
                if (value == defaultLevel_)
                    return;

                defaultLevel_ = value;

                // The mapping matches the one used in Mode; unknown values throw.
                Model.SetAttribute(DefaultLevelXName, value switch
                {
                    IOPortLevel.Low => LowLevel,
                    IOPortLevel.High => HighLevel,
                    _ => throw new NotImplementedException(),
                });

                RaisePropertyChanged("DefaultLevel");
            }
        }

        public EventHandlerSection EventHandlerSection { get; }

        /// <summary>
        /// This depends on the section having been built with "High" first in EventHandlerNames.
        /// </summary>
        public EventHandlerDocument GetHighEventHandler()
        {
            return EventHandlerSection.EventHandlers[0];
        }

        public EventHandlerDocument GetLowEventHandler()
        {
            return EventHandlerSection.EventHandlers[1];
        }
    }
}
