/*
 * Models a named action of a controller as a tree node that has its own NodeModel element and one
 * event handler, "Execute". A container builds these actions from "Action" elements or creates new
 * ones with unique names. Each action exposes its owning controller and a Lua snippet that fires
 * it by control node name and action name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using Scripting.Compiler;


namespace BelroTra.ViewModels.Controllers
{
   [System.ComponentModel.DisplayName("Action")]
   internal class ControllerAction : ComponentBase, IAction, IHaveEventHandlers
   {
      private const string MyDefaultName = "Unnamed";
      private const string MyFallbackName = "Unnamed";

      private static readonly XName MyXName = "Action";

      /// <summary>
      /// The single handler name; GetExecute relies on it being at index 0.
      /// </summary>
      private static readonly string[] EventHandlerNames = new string[]{"Execute"};


      public static XName GetXName() => MyXName;

      public static string GetDefaultName() => MyDefaultName;
      
      public ControllerAction(ControllerActionContainer parent, NodeModel parentModel) : this(parent, parentModel, MyDefaultName, null) {}
      public ControllerAction(ControllerActionContainer parent, NodeModel parentModel, string name) : this(parent, parentModel, name, null) { }
      public ControllerAction(ControllerActionContainer parent, NodeModel parentModel, XElement element) : this(parent, parentModel, MyDefaultName, element) { }
      /// <summary>
      /// Every public constructor ends here. A null element starts a fresh model, and the event
      /// handler section is built from the matching child element of this action's model.
      /// </summary>
      private ControllerAction(ControllerActionContainer parent, NodeModel parentModel, string defaultName, XElement? element) : base(new NodeModel(MyXName, element), parent, defaultName)
      {
         Model.InitAndConnect(this, parentModel);
         
         EventHandlerSection = new EventHandlerSection(this, Model, Model.GetChildElement(EventHandlerSection.GetXName()), EventHandlerNames); 
         AddChild(EventHandlerSection);
      }

      public ControllerDocument Controller => SolutionSupport.GetAncestor<ControllerDocument>(this);

      public IControlNode ControlNode => Controller;

      public string Section => "Actions";

      /// <summary>
      /// Combines the nearest IControlNode ancestor's name with this action's name.
      /// </summary>
      public string GetInvokeSnippet() => LuaGenerator.GetFireActionSnippet(SolutionSupport.GetAncestor<IControlNode>(this).Name, Name);

      public EventHandlerSection EventHandlerSection { get; }

      public EventHandlerDocument GetExecute() => EventHandlerSection.EventHandlers[0];

   }
   
   internal class ControllerActionContainer : ContainerNode<ControllerAction>
   {
      private const string MyTitle = "Actions";

      private static readonly XName MyXName = "Actions";

      public static XName GetXName() => MyXName;

      /// <summary>
      /// Connects its model to the controller's model and then loads one action per matching child
      /// element.
      /// </summary>
      public ControllerActionContainer(ModuleOuterContainer parent, ControllerDocument _, NodeModel controllerModel, XElement element) : base(new NodeModel(MyXName, element), parent, MyTitle)
      {
         Model.InitAndConnect(this, controllerModel);
         
         LoadChildren(Create);
      }

      public IReadOnlyList<ControllerAction> Actions => Children;

      /// <summary>
      /// Elements with any other name give null instead of an action.
      /// </summary>
      private ControllerAction? Create(XElement element) => element.Name != ControllerAction.GetXName() ? null : new ControllerAction(this, Model, element);
      /// <summary>
      /// A new action takes the default name, made unique among the existing children.
      /// </summary>
      protected override Task<ControllerAction?> CreateAsync()
      {
         var name = SolutionSupport.GetUniqueName(ControllerAction.GetDefaultName(), Children);
         return Task.FromResult<ControllerAction?>(new ControllerAction(this, Model, name));
      }
   }
}
