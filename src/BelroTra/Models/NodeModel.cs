/*
 * Wraps an XML element as a model bound to a tree node and a parent model, and keeps the XML tree
 * in step with which children are attached. A model is bound once, by setting Node and ParentModel
 * or by InitAndConnect, and binding again throws. Each parent keeps a list of its connected child
 * models in the order their elements are attached. Connecting, disconnecting, RemoveChild and
 * ReorderChildren update that list and the element's place under the parent element together.
 * Helper methods import attributes and child elements from another element and look up child
 * elements.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.Models
{
    internal class NodeModel : ModelBase, IXmlElement
    {
        private INode? node_;
        private NodeModel? parentModel_;

        private bool connectedToParent_;
        private List<NodeModel>? connectedChildModels_;

        public NodeModel(XName elementName, XElement? element = null)
            : base(elementName, element)
        {
            // Empty
        }

        /// <summary>
        /// Attributes are imported first. Then each child of the source is deep-copied and appended
        /// here, and the copies are returned, not the source elements.
        /// </summary>
        public IReadOnlyCollection<XElement> ImportAttributesAndElements(XElement sourceElement, bool replaceAttributes = false)
        {
            ImportAttributes(sourceElement, replaceAttributes);

            XElement targetElement = Element;
            List<XElement> elementList = new();
            foreach (XElement sourceElientItem in sourceElement.Elements())
            {
                var travelerElement = new XElement(sourceElientItem);
                elementList.Add(travelerElement);
                targetElement.Add(travelerElement);
            }
            return elementList;
        }

        public bool HasChildElements => Element.HasElements;

        public XElement GetElement()
        {
            return Element;
        }

        public XElement? GetChildElement(XName elementName)
        {
            return Element.Element(elementName);
        }

        public XElement? GetChildElement(params XName[] elementNames)
        {
            return GetChildElement((IReadOnlyList<XName>)elementNames);
        }

        /// <summary>
        /// Names are tried in the order given, not in document order: with names (B, A) and
        /// children A then B, this returns B.
        /// </summary>
        public XElement? GetChildElement(IReadOnlyList<XName> elementNames)
        {
            foreach (XName search in elementNames)
            {
                XElement? found = Element.Element(search);
                if (found != null) return found;
            }
            return null;
        }

        public IEnumerable<XElement> GetChildElements(XName? elementName = null)
        {
            var found = elementName == null ? Element.Elements() : Element.Elements(elementName);
            // A non-empty result is copied into a list, so it does not change later. An empty
            // result is returned as the lazy query, which would see children added afterwards.
            return  found.Any() ? found.ToList() : found;
        }

        public INode Node { set {
            // Node can be set only once.
            if (node_ != null) throw new InvalidOperationException();
            node_ = value;
        }}

        public NodeModel ParentModel { set {
            if (parentModel_ != null) throw new InvalidOperationException();
            parentModel_ = value;

            // The model counts as connected only when its element already sits under the parent's
            // element. An element with no parent stays disconnected, and an element under any
            // other parent throws.
            XElement? parentElement = Element.Parent;
            if (parentElement != null)
            {
                if (parentElement != value.Element) throw new InvalidOperationException();
                connectedToParent_ = true;
                AddConnectedChildModel(value, this);
            }
        }}

        public bool ConnectedToParent
        {
            get
            {
                return connectedToParent_;
            }
            set
            {
                if (value == connectedToParent_) return;
                // Connecting or disconnecting needs a parent model.
                if (parentModel_ == null) throw new InvalidOperationException();
                connectedToParent_ = value;
                if (value)
                {
                    AddConnectedChildModel(parentModel_, this);
                    // The model goes last in the parent's list and its element goes last under the
                    // parent element, so both orders stay the same.
                    parentModel_.Element.Add(Element);
                }
                else
                {
                    RemoveConnectedChildModel(parentModel_, this);
                    Element.Remove();
                }
            }
        }

        public void InitAndConnect(INode node, NodeModel parentModel)
        {
            if (node_ != null || parentModel_ != null)
            {
                throw new InvalidOperationException();
            }

            node_ = node;
            parentModel_ = parentModel;
            connectedToParent_ = true;

            // An element with no parent is attached to the parent's element. One that is already
            // attached must sit under that same element.
            XElement? parentElement = Element.Parent;
            if (parentElement == null)
            {
                parentModel_.Element.Add(Element);
            }
            else if (parentElement != parentModel.Element)
            {
                throw new InvalidOperationException();
            }

            AddConnectedChildModel(parentModel, this);
        }

        /// <summary>
        /// The child is found by node reference, and an unknown node is ignored. The model leaves
        /// the list, its element is detached, and its flag is cleared directly.
        /// </summary>
        public void RemoveChild(INode child)
        {
            if (connectedChildModels_ == null) return;
            var foundModel = connectedChildModels_.FirstOrDefault(m => child == m.node_);
            if (foundModel == null) return;

            connectedChildModels_.Remove(foundModel);
            foundModel.connectedToParent_ = false;
            foundModel.Element.Remove();
        }

        private static void AddConnectedChildModel(NodeModel model, NodeModel childModel)
        {
            var list = model.connectedChildModels_;
            if (list == null) {
                list = new List<NodeModel>();
                model.connectedChildModels_ = list;
            }
            list.Add(childModel);
        }

        private static void RemoveConnectedChildModel(NodeModel model, NodeModel childModel)
        {
            // Throws when the parent has no list or the child is not in it.
            if (!(model.connectedChildModels_ ?? throw new InvalidOperationException()).Remove(childModel)) {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Sorts the connected child models to follow the given node order. The first pass finds
        /// the prefix that is already in order: a node not among the children is skipped, and a
        /// child out of place stops the pass. With children A, B, C and nodes A, X, C, B, the
        /// prefix is A, the pass stops at C, and the second pass moves C before B, giving A, C, B.
        /// </summary>
        public void ReorderChildren(IReadOnlyCollection<INode> nodes)  
        {
            if (connectedChildModels_ == null || connectedChildModels_.Count == 0) {
                return;
            }

            int modelReviewStart = 0;
            int nodeReviewStart = 0;

            foreach (INode node in nodes) {
                if (node == connectedChildModels_[modelReviewStart].node_) {
                    modelReviewStart++;
                    // When every model is already in order, neither the list nor the XML changes.
                    if (modelReviewStart == connectedChildModels_.Count) return;
                } else {
                    bool found = connectedChildModels_.Any(m => node == m.node_);
                    if (found) break;
                }
                nodeReviewStart++;
            }

            int modelRemainingStart = modelReviewStart;

            foreach (INode node in nodes.Skip(nodeReviewStart)) {
                // The search starts after the models already placed, so a node given twice is
                // placed once. Models whose node is missing from the input end up after all placed
                // ones.
                int found = connectedChildModels_.FindIndex(modelRemainingStart, m => node == m.node_);
                if (found == -1) continue;

                NodeModel model = connectedChildModels_[found];
                if (found != modelRemainingStart) {
                    connectedChildModels_.RemoveAt(found);
                    connectedChildModels_.Insert(modelRemainingStart, model);
                }
                modelRemainingStart++;
            }

            // Every element past the ordered prefix is detached and appended again in the final
            // list order; adding one still attached would add a copy. Example: children A,B,C with
            // order C,A gives list C,A,B and elements C,A,B.
            foreach (NodeModel model in connectedChildModels_.Skip(modelReviewStart)) {
                model.Element.Remove();
                Element.Add(model.Element);
            }
        }
    }
}
