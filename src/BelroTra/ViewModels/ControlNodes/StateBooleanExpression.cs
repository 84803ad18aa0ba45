/*
 * Represents a condition of the form "property == state" or "property != state" on a State-typed
 * property, stored as text in the parent model's "Expression" attribute. The constructor parses
 * that text into a control node name, a property name, a state and an inversion flag. OnLoaded,
 * OnNodeAdded and OnNodeRemoved resolve property_ from those names, and OnNodeRenamed rewrites the
 * text after a rename. Changes to the property, state or inversion call the owner's callback and
 * then update the attribute and the displayed ExpressionText; property and state changes also
 * recompute the error message. Evaluate compares the resolved property's current state with the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;

namespace BelroTra.ViewModels.ControlNodes
{
   internal class StateBooleanExpression : NodeLeaf
   {
      private static readonly System.Xml.Linq.XName ExpressionXName = "Expression";
      
      /// <summary>
      /// Called with the current property, state and inversion flag after any of them changes, and
      /// on demand through InvokeCallback.
      /// </summary>
      public delegate void UpdatePropertyAndStateCallbackHandler(IProperty? property, string? state, bool invertExpression);

      private readonly UpdatePropertyAndStateCallbackHandler callback_;
      private readonly NodeModel parentModel_;
      /// <summary>
      /// Splits a definition at the first == or != into a property reference and a state, trimming
      /// surrounding whitespace. For "&lt;ref&gt;  !=  Off" the groups are "&lt;ref&gt;", "!=" and
      /// "Off".
      /// </summary>
      private static readonly Regex definitionRx_ = new(@"^\s*(?'property'.*?)\s*(?'operator'==|!=)\s*(?'state'.*?)\s*$", RegexOptions.Compiled);
      
      


      #region Constructors and serialization

      public static System.Xml.Linq.XName GetExpressionXName() => ExpressionXName;
      /// <summary>
      /// Checks only the overall shape; the constructor also needs both sides non-empty and a
      /// reference that deconstructs into names.
      /// </summary>
      public static bool ValidateDefinition(string definition) => definitionRx_.IsMatch(definition);

      public StateBooleanExpression(INode? parent, NodeModel parentModel, UpdatePropertyAndStateCallbackHandler callback) : base(parent)
      {
         this.parentModel_ = parentModel;
         callback_ = callback;

         // Every part must be present for the names and the state to be set; otherwise they stay
         // null.
         if (parentModel.DefineAttributeSetDefault(ExpressionXName, null, true) is {} definition &&
             definitionRx_.Match(definition) is {Success: true} match &&
             match.Groups["property"].Value is {Length: > 0} propertyRef &&
             match.Groups["state"].Value is {Length: > 0} stateRef &&
             SolutionSupport.DeconstructGlobalRef(propertyRef, out string? controlNodeName, out string? propertyName))
         {
            controlNodeName_ = controlNodeName;
            propertyName_ = propertyName;
            state_ = stateRef;
            // The regex allows only == or !=, so anything but != means equality.
            invertExpression_ = match.Groups["operator"].Value == "!=";
         }
         
         // Also runs when parsing failed, producing a text made of "undefined" parts.
         UpdateExpressionText();
      }

      public void Expel()
      {
         // Removes the definition from the parent model altogether.
         parentModel_.UndefineAttribute(ExpressionXName);
      }

      #endregion
      
      protected override void OnLoaded(SolutionDocument solution)
      {
         base.OnLoaded(solution);
         // Reports missing parts first; a successful lookup below recomputes the message through
         // SetProperty.
         UpdateErrorMessage();
         
         // A non-null control node name marks a stored reference; propertyName_ is always set
         // together with it.
         if (property_ == null && controlNodeName_ != null)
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

         // Only a State-typed property with the stored name qualifies, and only in the first
         // control node with the stored control node name.
         return node.GetProperties().FirstOrDefault(p => p.Name == propertyName_ && p.GetPrototypeType() == PrototypeType.State);
      }
      
      protected override void OnUnloaded(SolutionDocument solution)
      {
         base.OnUnloaded(solution);
         
         // Without updateAttribute the stored names survive for the next load; the callback still
         // receives a null property.
         SetProperty(property: null);
         // Clearing the message removes this node's error from the parent count while unloaded.
         ErrorMessage = null;
      }

      protected override void OnNodeAdded(INode node, bool renameAdd)
      {
         base.OnNodeAdded(node, renameAdd);
         
         // Only an unresolved stored reference can be satisfied by a newly added node; matching
         // reuses PropertyPointer.TestCandidateNode with the State filter.
         if (property_ != null || controlNodeName_ == null)
         {
            return;
         }

         // Test if the newly-created node becomes the new match
         if (PropertyPointer.TestCandidateNode(node, PrototypeType.State, controlNodeName_, propertyName_!) is {} newProperty)
         {
            SetProperty(newProperty);
         }
      }

      protected override void OnNodeRemoved(INode node)
      {
         base.OnNodeRemoved(node);
         
         // Removing the linked property, or the device that owns an adapter property, triggers a
         // re-search by the stored names; the attribute keeps its text.
         if (property_ != null && PropertyPointer.CompareNode(node, property_))
         {
            SetProperty(FindProperty(Solution));
         }
      }

      protected override void OnNodeRenamed(INode node, string name, string previousName)
      {
         base.OnNodeRenamed(node, name, previousName);

         // Only a rename of the linked property or its control node matters; the names are then
         // refreshed from the property and the texts are rewritten.
         if (property_ == null || ! (ReferenceEquals(node, property_) || ReferenceEquals(node, property_.ControlNode)))
         {
            return;
         }
         
         UpdateAttribute(updatePropertyName: true);
         UpdateExpressionText();
      }
      
      /// <summary>
      /// With updatePropertyName, the stored names are first copied from property_, or cleared when
      /// it is null. The attribute is cleared when the control node name or the state is missing.
      /// Otherwise it is written as "&lt;ref&gt; == &lt;state&gt;" or "&lt;ref&gt; !=
      /// &lt;state&gt;", the shape the constructor's regex parses back.
      /// </summary>
      private void UpdateAttribute(bool updatePropertyName = false)
      {
         if (updatePropertyName)
         {
            if (property_ == null)
            {
               controlNodeName_ = propertyName_ = null;
            }
            else
            {
               controlNodeName_ = property_.ControlNode.Name;
               propertyName_ = property_.Name;
            }
         }

         if (controlNodeName_ == null || state_ == null)
         {
            parentModel_.ClearAttribute(ExpressionXName);
         }
         else
         {
            var builder = new StringBuilder();
            builder.Append(SolutionSupport.GetGlobalRef(controlNodeName_, propertyName_));
            builder.Append(invertExpression_ ? " != " : " == ");
            builder.Append(state_);

            parentModel_.SetAttribute(ExpressionXName, builder.ToString());
         }
      }

      #region Public display properties

      public string? ExpressionText
      {
         get => expressionText_;
         private set
         {
            if (value == expressionText_)
            {
               return;
            }

            expressionText_ = value;
            RaisePropertyChanged(nameof(ExpressionText));
         }
      }

      /// <summary>
      /// The parent error count follows whether a message exists. Going from null to text adds one
      /// error, going from text to null removes one, and changing one text to another changes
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

      private void UpdateExpressionText()
      {
         var builder = new StringBuilder();
         // Missing parts show as "undefined"; for example, an unset state makes the right-hand
         // side read undefined.
         string controlNode = controlNodeName_ ?? "undefined";
         string property = propertyName_ ?? "undefined";
         builder.Append(SolutionSupport.GetGlobalName(controlNode, property));
         builder.Append(invertExpression_ ? " != " : " == ");
         builder.Append(state_ ?? "undefined");

         ExpressionText = builder.ToString();
      }

      /// <summary>
      /// Checks in priority order; for example, a resolved property whose prototype states do not
      /// include the stored state yields "Invalid state".
      /// </summary>
      private void UpdateErrorMessage()
      {
         if (controlNodeName_ == null)
         {
            ErrorMessage = "Property not set";
         }
         else if (State == null)
         {
            ErrorMessage = "State not set";
         }
         else if (Property == null)
         {
            ErrorMessage = "Unable to locate property";
         }
         else if (!((StatePrototype)(Property.Prototype)).States.Contains(State))
         {
            ErrorMessage = "Invalid state";
         }
         else
         {
            ErrorMessage = null;
         }
      }
      
      /// <summary>
      /// Tests against a local evaluation of the expression.
      /// </summary>
      public bool? Evaluate()
      {
         // Null means the result cannot be determined, because the property is unresolved or the
         // state is unset.
         if (Property == null || State == null)
         {
            return null;
         }

         string current = Property.Value.AsState;
         // For example, with state "On", an inverted expression and a current state of "Off", the
         // result is true.
         return invertExpression_ ? current != State : current == State;
      }

      #endregion
      #region Targeting
      
      #region Properties

      public IProperty? Property
      {
         get => property_;
         set => SetProperty(value, true);
      }

      /// <summary>
      /// Setting the state calls the callback, rewrites the attribute and recomputes the error,
      /// because the new state may not be one the property allows.
      /// </summary>
      public string? State
      {
         get => state_;
         set
         {
            if (value == state_)
            {
               return;
            }

            state_ = value;

            callback_(property_, state_, invertExpression_);

            UpdateAttribute();
            UpdateErrorMessage();

            RaisePropertyChanged(nameof(State));
            UpdateExpressionText();
         }
      }

      /// <summary>
      /// The error checks do not look at inversion, so unlike State this setter leaves the error
      /// message alone.
      /// </summary>
      public bool InvertExpression
      {
         get => invertExpression_;
         set
         {
            if (value == invertExpression_)
            {
               return;
            }

            invertExpression_ = value;

            callback_(property_, state_, invertExpression_);

            UpdateAttribute();

            RaisePropertyChanged(nameof(InvertExpression));
            UpdateExpressionText();
         }
      }

      #endregion

      /// <summary>
      /// Replaces the property, state and inversion in one step and returns early when none of them
      /// differs. It raises a change event only for each part that changed, and the stored names
      /// are taken from the new property.
      /// </summary>
      public void Set(IProperty property, string state, bool invertExpression = false)
      {
         // The changed names are collected before the fields are overwritten, because the
         // comparisons need the old values.
         List<string> modifiedProperties = new(capacity: 3);

         if (!ReferenceEquals(property, property_))
         {
            modifiedProperties.Add(nameof(Property));
         }

         if (state != state_)
         {
            modifiedProperties.Add(nameof(State));
         }

         if (invertExpression != invertExpression_)
         {
            modifiedProperties.Add(nameof(InvertExpression));
         }

         if (modifiedProperties.Count == 0)
         {
            return;
         }

         property_ = property;
         state_ = state;
         invertExpression_ = invertExpression;

         callback_(property_, state_, invertExpression_);

         UpdateAttribute(updatePropertyName: true);
         UpdateErrorMessage();

         foreach (string propertyName in modifiedProperties)
         {
            RaisePropertyChanged(propertyName);
         }

         UpdateExpressionText();
      }

      /// <summary>
      /// Only the Property setter passes updateAttribute. The lookup and unload paths change
      /// property_ without touching the stored text or the display text, which still match the
      /// stored names.
      /// </summary>
      private void SetProperty(IProperty? property, bool updateAttribute = false)
      {
         if (ReferenceEquals(property, property_))
         {
            return;
         }

         property_ = property;

         callback_(property_, state_, invertExpression_);

         if (updateAttribute)
         {
            UpdateAttribute(updatePropertyName: true);
         }

         UpdateErrorMessage();

         RaisePropertyChanged(nameof(Property));
         if (updateAttribute)
         {
            UpdateExpressionText();
         }
      }

      /// <summary>
      /// Replays the current expression to the owner without any change.
      /// </summary>
      public void InvokeCallback()
      {
         callback_(property_, state_, invertExpression_);
      }

      #endregion
      
      #region Data

      /// <summary>
      /// A null control node name means no reference is stored; propertyName_ is set and cleared
      /// together with it.
      /// </summary>
      private string? controlNodeName_;
      private string? propertyName_;

      private string? expressionText_;
      private string? errorMessage_;
      
      private IProperty? property_;
      
      private string? state_;
      private bool invertExpression_;

      #endregion
   }
}
