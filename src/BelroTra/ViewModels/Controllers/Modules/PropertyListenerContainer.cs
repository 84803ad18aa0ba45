/*
 * Holds a controller's external property listeners. It loads them from stored PropertyListener
 * elements and creates new ones in two ways: through the factory blueprint path, or through
 * CreateChild, which PropertyListener.CreateForProperty uses when no listener exists for a
 * property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    class PropertyListenerContainer : FactoryContainerNode<PropertyListener, PropertyListenerBlueprint>
    {
        private const string MyTitle = "External Properties (Listeners)";

        private static readonly XName MyXName = "PropertyListeners";

        public static new XName GetXName()
        {
            return MyXName;
        }

        public PropertyListenerContainer(ModuleOuterContainer parent, ControllerDocument _, NodeModel controllerModel, XElement element)
            : base(new NodeModel(MyXName, element), parent, MyTitle)
        {
            Model.InitAndConnect(this, controllerModel);

            LoadChildren(Create);
        }

        public IReadOnlyList<PropertyListener> Listeners => Children;


        /// <summary>
        /// Elements with any other name give null.
        /// </summary>
        private PropertyListener? Create(XElement element)
        {
            if (element.Name != PropertyListener.GetXName())
                return null;

            return new PropertyListener(this, Model, element);
        }

        protected override PropertyListenerBlueprint GetFactoryBlueprint()
        {
            return new PropertyListenerBlueprint();
        }

        /// <summary>
        /// A blueprint with no property throws ArgumentException, because a listener always needs a
        /// target.
        /// </summary>
        protected override PropertyListener FactoryCreate(PropertyListenerBlueprint blueprint)
        {
            IProperty? property = blueprint.Property;
            if (property == null)
                throw new ArgumentException();

            return new PropertyListener(this, Model, property);
        }

        /// <summary>
        /// Unlike FactoryCreate, which only builds the listener, this adds it as a child straight
        /// away and returns it.
        /// </summary>
        public PropertyListener CreateChild(IProperty property)
        {
            var child = new PropertyListener(this, Model, property);
            AddChild(child);
            return child;
        }
    }
}
