/*
 * Watches a property of another node for this controller (an external property). It holds a
 * PropertyPointer child that refers to the target property, and an event handler section whose
 * handler names come from the target's prototype. One constructor creates a listener for a given
 * property, and the other restores one from XML. CreateForProperty returns the controller's own
 * property unchanged. For any other property it reuses the listener with the same global
 * reference, or creates a new one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    [DisplayName("External Property")]
    class PropertyListener : NodeBase, IPropertyProxy, IHaveEventHandlers
    {
        private static readonly XName MyXName = "PropertyListener";

        public new static XName GetXName()
        {
            return MyXName;
        }

        /// <summary>
        /// This constructor creates no event handler section. GetEventHandlerSection creates it
        /// lazily once PropertyUpdated receives a property.
        /// </summary>
        public PropertyListener(PropertyListenerContainer parent, NodeModel parentModel, IProperty property)
            : base(new NodeModel(MyXName), parent, MyXName.LocalName)
        {
            Model.InitAndConnect(this, parentModel);

            PropertyPointer = new PropertyPointer(this, Model, PropertyUpdated, PropertyRenamed)
            {
                DisallowLocalPropeties = true,
                Property = property,
            };
            AddChild(PropertyPointer);
        }

        /// <summary>
        /// The section is restored from the stored element with no handler names. Its names are
        /// reset when the pointer later reports its property.
        /// </summary>
        public PropertyListener(PropertyListenerContainer parent, NodeModel parentModel, XElement element)
            : base(new NodeModel(MyXName, element), parent, MyXName.LocalName)
        {
            Model.InitAndConnect(this, parentModel);
            PropertyPointer = new PropertyPointer(this, Model, PropertyUpdated, PropertyRenamed)
            {
                DisallowLocalPropeties = true,
            };

            AddChild(PropertyPointer);

            // EventHandlerContainer
            eventHandlerSection_ = new EventHandlerSection(this, Model, Model.GetChildElement(EventHandlerSection.GetXName()));
            AddChild(eventHandlerSection_);
        }

        public static IPropertyProxy CreateForProperty(INode node, IProperty property)
        {
            ControllerDocument? controller = node.GetAncestorOrSelf<ControllerDocument>();

            // Builtin property ?
            if (property is ControllerProperty controllerProperty && controllerProperty.ControlNode == controller)
                return controllerProperty;

            // External property
            string globalRef = property.GetGlobalRef();
            // The match is made on the global reference string, so repeated requests for the same
            // external property share one listener.
            PropertyListener? listener = controller.PropertyListeners.FirstOrDefault((item) => item.PropertyPointer.GetGlobalRef() == globalRef);

            if (listener == null)
                listener = controller.ModuleOuterContainer.PropertyListenerContainer.CreateChild(property);

            return listener;
        }

        public ControllerDocument Controller => (ControllerDocument)Parent!.Parent!;

        /// <summary>
        /// The name follows the target's global name. PropertyRenamed raises the change when that
        /// name changes.
        /// </summary>
        public override string Name => PropertyPointer.GetGlobalName();

        public PropertyPointer PropertyPointer { get; }

        protected override void OnLoaded(SolutionDocument solution)
        {
            base.OnLoaded(solution);

            // PropertyUpdated ignores calls while loading, so the callback is invoked again here
            // to pick up the target once loading has finished.
            PropertyPointer.InvokeUpdatedCallback();
        }

        protected override void OnUnloaded(SolutionDocument solution)
        {
            base.OnUnloaded(solution);
        }

        /// <summary>
        /// A non-null property arriving during unloading throws. Calls during loading, or with the
        /// same property again, are ignored. A new non-null property resets the handlers to the
        /// names of its prototype. Null only clears property_.
        /// </summary>
        private void PropertyUpdated(bool actionSelected, IProperty? property)
        {
            if (LoadState == LoadState.Unloading && property != null)
                throw new InvalidOperationException();

            if (LoadState == LoadState.Loading)
                return;

            if (property == property_)
                return;

            property_ = property;

            if (property != null)
                GetEventHandlerSection().ResetEventHandlers(ControllerProperty.GetEventHandlerNames(property.Prototype));
        }

        private void PropertyRenamed(string name, string globalName)
        {
            RaisePropertyChanged("Name");
        }

        private IProperty? property_;

        /// <summary>
        /// This throws while no section exists, for example on a new listener before any property
        /// update.
        /// </summary>
        public EventHandlerSection EventHandlerSection => eventHandlerSection_ ?? throw new InvalidOperationException();

        private EventHandlerSection? eventHandlerSection_;

        /// <summary>
        /// Creates the section on first use with no handler names. ResetEventHandlers fills the
        /// names in afterwards.
        /// </summary>
        private EventHandlerSection GetEventHandlerSection()
        {
            if (eventHandlerSection_ != null)
                return eventHandlerSection_;

            eventHandlerSection_ = new EventHandlerSection(this, Model, Array.Empty<string>());
            AddChild(eventHandlerSection_);
            return eventHandlerSection_;
        }
    }
}
