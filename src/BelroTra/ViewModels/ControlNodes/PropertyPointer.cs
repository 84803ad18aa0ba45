/*
 * Keeps a leaf node's link to a property on some control node, stored in the parent model's
 * "Property" attribute as a global reference and resolved by name against the loaded solution. The
 * constructor reads the stored reference into propertySelected_, controlNodeName_ and
 * propertyName_. OnLoaded, OnNodeAdded and OnNodeRemoved then resolve or re-resolve property_ from
 * those names, and OnNodeRenamed rewrites the attribute when the linked property or its owner is
 * renamed. SetProperty is the one place where property_ changes: it optionally rewrites the
 * attribute, then recomputes ErrorMessage, calls the updated callback, raises change events and
 * refreshes GlobalName. While ErrorMessage is non-null, the parent counts one error for this node.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;

namespace BelroTra.ViewModels.ControlNodes
{
   internal sealed class PropertyPointer : NodeLeaf
   {
      private static readonly System.Xml.Linq.XName PropertyXName = "Property";
      /// <summary>
      /// Model whose "Property" attribute holds the global reference; the constructor reads it and
      /// UpdateAttribute writes it.
      /// </summary>
      private readonly NodeModel parentModel_;
      
      /// <summary>
      /// Optional type filter; Undefined accepts a property of any prototype type when resolving by
      /// name.
      /// </summary>
      private readonly PrototypeType propertyType_;
      
      private readonly PropertyUpdatedHandler? updatedCallback_;
      private readonly PropertyRenamedHandler? renamedCallback_;

      /// <summary>
      /// True while a reference is stored; controlNodeName_ and propertyName_ are then both set,
      /// even if no matching property is currently found.
      /// </summary>
      private bool   propertySelected_;
      private string? controlNodeName_;
      private string? propertyName_;
      
      
      /// <summary>
      /// Resolved property; null when nothing is selected, the solution is unloaded or no node
      /// matches the stored names.
      /// </summary>
      private IProperty? property_;
      /// <summary>
      /// Reference text built from the stored names, or from "undefined" for both when nothing is
      /// selected; every SetGlobalName call refreshes it.
      /// </summary>
      private string    globalRef_;
      private string?   errorMessage_;

      public PropertyPointer(INode parent,
                             NodeModel parentModel,
                             PropertyUpdatedHandler? updatedCallback = null,
                             PropertyRenamedHandler? renamedCallback = null)
         : this(parent, parentModel, PrototypeType.Undefined, updatedCallback, renamedCallback)
      {
      }

      public PropertyPointer(INode parent,
                             NodeModel parentModel,
                             PrototypeType propertyType,
                             PropertyUpdatedHandler? updatedCallback = null,
                             PropertyRenamedHandler? renamedCallback = null)
         : base(parent)
      {
         this.parentModel_ = parentModel;
         this.propertyType_ = propertyType;
         this.updatedCallback_ = updatedCallback;
         this.renamedCallback_ = renamedCallback;
         
         // The stored attribute counts as a selection only if it deconstructs into a control node
         // name and a property name; otherwise the pointer starts unselected.
         if (parentModel.DefineAttributeSetDefault(PropertyXName, null, true) is {} globalRef &&
             SolutionSupport.DeconstructGlobalRef(globalRef, out string? controlNodeName, out string? propertyName))
         {
            propertySelected_ = true;
            controlNodeName_ = controlNodeName;
            propertyName_ = propertyName;
         }
         
         // Initialises GlobalName and globalRef_ without raising change events or invoking the
         // renamed callback.
         this.SetGlobalName(false);
      }

      protected override void OnLoaded(SolutionDocument solution)
      {
         base.OnLoaded(solution);
         // The error is computed before resolving, so an unselected pointer gets "Property not
         // set"; a successful lookup below recomputes it through SetProperty.
         UpdateErrorMessage();
         
         // Resolution runs only for a stored reference that is not yet resolved; the attribute is
         // left untouched because its names already match.
         if (property_ == null && propertySelected_)
         {
            IProperty? property = FindProperty(solution);
            if (property != null)
            {
               SetProperty(property);
            }
         }
      }

      private IProperty? FindProperty(SolutionDocument solution)
      {
         var node = solution.GetControlNodes().FirstOrDefault(n => n.Name == controlNodeName_);
         if (node == null)
         {
            return null;
         }

         // Only the first control node with the stored name is searched. With the Undefined filter
         // the first property of that name wins; otherwise its prototype type must also equal the
         // filter.
         return propertyType_ == PrototypeType.Undefined
            ? node.GetProperties().FirstOrDefault(p => p.Name == propertyName_)
            : node.GetProperties().FirstOrDefault(p => p.Name == propertyName_ && propertyType_ == p.GetPrototypeType());
      }
      
      protected override void OnUnloaded(SolutionDocument solution)
      {
         base.OnUnloaded(solution);
         
         // Drops the link without touching the stored attribute, so the same reference resolves
         // again on the next load; the error recomputation is skipped here and the message is
         // cleared explicitly next.
         SetProperty(null, updateErrorMessage: false);
         // Clearing the message removes this node's error from the parent count while unloaded.
         ErrorMessage = null;
      }

      protected override void OnNodeAdded(INode node, bool renameAdd)
      {
         base.OnNodeAdded(node, renameAdd);
         
         // Only an unresolved stored reference can be satisfied by a newly added node.
         if (property_ != null || !propertySelected_)
         {
            return;
         }

         // Test if the newly-created node becomes the new match
         if (TestCandidateNode(node, propertyType_, controlNodeName_!, propertyName_!) is {} newProperty)
         {
            SetProperty(newProperty);
         }
      }
      
      /// <summary>
      /// Decides whether a node satisfies a reference. Either the node is itself a property named
      /// propertyName whose control node is named controlNodeName, or it is a device document named
      /// controlNodeName and one of its adapter properties is named propertyName. The type filter
      /// applies in both cases, and Undefined matches any type. For example, a device document
      /// named after the stored control node yields its first adapter with the stored name and a
      /// passing type; any other node yields null.
      /// </summary>
      public static IProperty? TestCandidateNode(INode node, PrototypeType propertyType, string controlNodeName, string propertyName)
      {
         static bool TestPrototypeType(IProperty property, PrototypeType f) => f == PrototypeType.Undefined || f == property.GetPrototypeType();
         
         if (node is IProperty property && property.Name == propertyName)
         {
            if (property.ControlNode.Name == controlNodeName && TestPrototypeType(property, propertyType))
            {
               return property;
            }
         }
         else if (node is DeviceDocument device && device.Name == controlNodeName)
         {
            foreach (DevicePropertyAdapter p in device.GetProperties())
            {
               if (p.Name == propertyName && TestPrototypeType(p, propertyType))
               {
                  return p;
               }
            }
         }

         return null;
      }

      protected override void OnNodeRemoved(INode node)
      {
         base.OnNodeRemoved(node);
         
         // When the resolved property, or the device owning an adapter property, is removed, the
         // pointer re-searches by the stored names; a null result keeps the attribute and yields
         // "Unable to locate property".
         if (property_ != null && CompareNode(node, property_))
         {
            SetProperty(FindProperty(Solution));
         }
      }
      
      /// <summary>
      /// An adapter property matches only when the node is the device document that owns it; any
      /// other property matches only when the node is that same object.
      /// </summary>
      public static bool CompareNode(INode node, IProperty property)
      {
         return property is DevicePropertyAdapter
                   ? node is DeviceDocument && ReferenceEquals(node, property.ControlNode)
                   : ReferenceEquals(node, property);
      }

      protected override void OnNodeRenamed(INode node, string name, string previousName)
      {
         base.OnNodeRenamed(node, name, previousName);

         // Reacts only when the renamed node is the linked property or its control node. It
         // rewrites the attribute from the current names and refreshes GlobalName with
         // notifications.
         if (property_ == null || ! (ReferenceEquals(node, property_) || ReferenceEquals(node, property_.ControlNode)))
         {
            return;
         }
         
         UpdateAttribute();
         
         SetGlobalName();
      }

      public PrototypeType PropertyFilter => propertyType_;

      /// <summary>
      /// When set, linking to a property of the controller that contains this pointer is reported
      /// as an error.
      /// </summary>
      public bool DisallowLocalPropeties { get; init; } = false;

      public IProperty? Property
      {
         get => property_;
         // Assigning through this property stores the choice in the attribute and refreshes
         // GlobalName.
         set => this.SetProperty(value, true);
      }

      /// <summary>
      /// Returns null when unresolved; otherwise builds the listener proxy against the nearest
      /// ControllerDocument at or above Parent.
      /// </summary>
      public IPropertyProxy? CreatePropertyProxy()
      {
         return Property == null
                   ? null
                   : PropertyListener.CreateForProperty(SolutionSupport.GetAncestorOrSelf<ControllerDocument>(Parent), Property);
      }

      public string? GlobalName { get; private set; }
      public string? GetGlobalName() => GlobalName;
      public string? GetGlobalRef() => globalRef_;

      /// <summary>
      /// Always assigns globalRef_, but assigns GlobalName, raises its change event and calls the
      /// renamed callback only when the computed name differs from the current one. The callback
      /// receives the property name, which is "undefined" when nothing is selected.
      /// </summary>
      [MemberNotNull(nameof(GlobalName))]
      [MemberNotNull(nameof(globalRef_))]
      private void SetGlobalName(bool raisePropertyChanged = true)
      {
         string controlNodeName, propertyName;
         if (propertySelected_)
         {
            controlNodeName = controlNodeName_!;
            propertyName = propertyName_!;
         }
         else
         {
            controlNodeName = propertyName = "undefined";
         }

         string globalName = SolutionSupport.GetGlobalName(controlNodeName, propertyName);
         globalRef_ = SolutionSupport.GetGlobalRef(controlNodeName, propertyName);
         
         if (globalName == GlobalName)
         {
            return;
         }
         
         GlobalName = globalName;
         if (raisePropertyChanged)
         {
            RaisePropertyChanged(nameof(GlobalName));
            this.renamedCallback_?.Invoke(propertyName, globalName);
         }
      }

      private void SetProperty(IProperty? property, bool updateAttribute = false, bool updateErrorMessage = true)
      {
         // Returns early when nothing changes, with one exception. Assigning null through Property
         // while already unresolved but still holding a stored reference proceeds, so
         // UpdateAttribute clears the reference and the error becomes "Property not set".
         if (ReferenceEquals(property, property_) && (property != null || !updateAttribute || !propertySelected_))
         {
            return;
         }

         // Captured before assignment so the Property change event is raised only for a different
         // object.
         bool change = !ReferenceEquals(property, property_);
         property_ = property;
         if (updateAttribute)
         {
            UpdateAttribute();
         }

         if (updateErrorMessage)
         {
            UpdateErrorMessage();
         }

         // The callback runs on every call that is not skipped, including the clear-only case
         // where the object stays the same.
         this.updatedCallback_?.Invoke(this.propertySelected_, property_);
         
         if (change)
         {
            RaisePropertyChanged(nameof(Property));
         }

         // GlobalName is refreshed last, after the attribute holds the new names; the lookup paths
         // leave it alone because their names already match.
         if (updateAttribute)
         {
            SetGlobalName();
         }
      }
      
      /// <summary>
      /// Keeps the attribute and the stored names in step with property_. A null property clears
      /// both and unselects; otherwise the names come from the property and its control node.
      /// </summary>
      private void UpdateAttribute()
      {
         if (property_ == null)
         {
            parentModel_.ClearAttribute(PropertyXName);
            
            propertySelected_ = false;
            controlNodeName_ = propertyName_ = null;
         }
         else
         {
            parentModel_.SetAttribute(PropertyXName, SolutionSupport.GetGlobalRef(property_));

            propertySelected_ = true;
            controlNodeName_ = property_.ControlNode.Name;
            propertyName_ = property_.Name;
         }
      }

      /// <summary>
      /// Replays the current selection to the owner without any change taking place.
      /// </summary>
      public void InvokeUpdatedCallback()
      {
         this.updatedCallback_?.Invoke(propertySelected_, property_);
      }

      public delegate void PropertyUpdatedHandler(bool propertySelected, IProperty? property);
      public delegate void PropertyRenamedHandler(string name, string globalName);
      

      /// <summary>
      /// The parent error count follows whether a message exists. Going from null to text adds one
      /// error, going from text to null removes one, and replacing one text with another changes
      /// nothing.
      /// </summary>
      public string? ErrorMessage
      {
         get => errorMessage_;
         private set
         {
            if (value == errorMessage_)
            {
               return;
            }
            
            string? prevErrorMessage = errorMessage_;
            errorMessage_ = value;

            if (prevErrorMessage == null)
            {
               ((INodeErrorAPI)Parent).AddError(StatusLevel.Error, 1);
            }

            if (errorMessage_ == null)
            {
               ((INodeErrorAPI)Parent).RemoveError(StatusLevel.Error, 1);
            }

            RaisePropertyChanged(nameof(ErrorMessage));
         }
      }

      private void UpdateErrorMessage() => ErrorMessage = CalculateErrorMessage();

      /// <summary>
      /// Checks in priority order. No stored reference gives "Property not set", a stored but
      /// unresolved reference gives "Unable to locate property", and a resolved local property
      /// under DisallowLocalPropeties gives the local-property error; otherwise the result is null.
      /// </summary>
      private string? CalculateErrorMessage() => propertySelected_
                                                    ? Property == null
                                                         ? "Unable to locate property"
                                                         : DisallowLocalPropeties
                                                         && SolutionSupport.GetAncestorOrSelf<ControllerDocument>(Parent) == Property.ControlNode
                                                              ? "Invalid to create Property Listener linked to a local property"
                                                              : null
                                                    : "Property not set";
   }
}
