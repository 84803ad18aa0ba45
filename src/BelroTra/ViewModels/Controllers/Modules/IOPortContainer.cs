/*
 * Builds the IO ports section of a controller. It loads the IOPort elements already stored, then
 * adds or removes ports until the number of children equals the IOPortCount in the controller's
 * description.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    class IOPortContainer : SectionNode<IOPortDocument>
    {
        private const string MyTitle = "IO Ports";

        private static readonly XName MyXName = "IOPorts";

        public static new XName GetXName()
        {
            return MyXName;
        }

        public IOPortContainer(ModuleOuterContainer parent, ControllerDocument controller, NodeModel controllerModel, XElement element)
            : base(new NodeModel(MyXName, element), parent, MyTitle)
        {
            Model.InitAndConnect(this, controllerModel);

            // Loading comes first, so the padding and trimming below work on the children that
            // were restored from the model.
            LoadChildren(Create);

            // Create child ports as needed
            int childCount = ChildCount;
            int portCount = controller.ControllerDesc.IOPortCount;
            if (childCount < portCount)
            {
                // New ports are numbered from one. For example, with 2 ports loaded and 4
                // required, ports 3 and 4 are created with no element.
                for (; childCount < portCount; childCount++)
                    AddChild(new IOPortDocument(this, Model, childCount + 1, null));
            }
            else if (childCount > portCount)
            {
                // This removes the child at index portCount again and again. For example, with 6
                // children and 4 ports, indices 4 and 5 go and the loop stops at 4 > 4.
                while (childCount-- > portCount)
                    RemoveChildAt(portCount);
            }
        }

        public IReadOnlyList<IOPortDocument> Ports => Children;


        public IReadOnlyList<IOPortDocument> GetPorts()
        {
            return Ports;
        }

        /// <summary>
        /// The loader's index is zero-based and port numbers are one-based. Elements with any other
        /// name give null.
        /// </summary>
        private IOPortDocument? Create(int index, XElement element)
        {
            if (element.Name != IOPortDocument.MyXName)
                return null;

            return new IOPortDocument(this, Model, index + 1, element);
        }
    }
}
