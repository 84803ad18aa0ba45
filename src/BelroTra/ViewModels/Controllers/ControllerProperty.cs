/*
 * A controller property: a typed value whose kind (range or state) and definition are stored as
 * the Type and TypeParam attributes. It has an event handler section whose handler names come from
 * the prototype. Loading goes through Create, which parses both attributes, and the public
 * constructors build new properties, defaulting to Prototypes.Integer. Setting Value validates the
 * new value, stores it and broadcasts ValueChanged to the solution. A lock drops a second set of
 * the same property made while that broadcast runs. Changing Prototype rewrites both attributes
 * and resets the value to a fresh one for the new prototype.
 */
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Models;
using Scripting.DeviceDrivers;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Controllers;

[DisplayName("Property")]
internal sealed class ControllerProperty :
    ComponentBase,
    IProperty,
    IPropertyProxy,
    IHaveEventHandlers
{
    private static readonly XName MyXName = "Property";
    private static readonly XName TypeXName = "Type";
    private static readonly XName TypeParamXName = "TypeParam";
    private const string MyDefaultName = "Unnamed";

    private const string MyFallbackName = "Unnamed";
    private const string RangeType = "Range";
    private const string StateType = "State";

    public static XName GetXName() => MyXName;
    public static string GetDefaultName() => MyDefaultName;

    public static ControllerProperty? Create(ControllerPropertyContainer parent, NodeModel parentModel, XElement element)
    {
        // Both attributes are required. A missing attribute, an unknown Type, or a definition that
        // yields a null prototype all return null.
        var typeAttribute = element.Attribute(TypeXName);
        if (typeAttribute is null)
            return null;
        var typeParamAttribute = element.Attribute(TypeParamXName);
        if (typeParamAttribute is null)
            return null;

        var prototype = typeAttribute.Value switch
        {
            RangeType => (Prototype?)RangePrototype.CreateFromDefinition(typeParamAttribute.Value),
            StateType => StatePrototype.CreateFromDefinition(typeParamAttribute.Value),
            _ => null
        };
        return prototype is not null ? new ControllerProperty(parent, parentModel, prototype, MyDefaultName, element) : null;
    }

    public ControllerProperty(ControllerPropertyContainer parent, NodeModel parentModel) :
        this(parent, parentModel, Prototypes.Integer, MyDefaultName)
    {
    }

    public ControllerProperty(ControllerPropertyContainer parent, NodeModel parentModel, Prototype prototype, string name) :
        this(parent, parentModel, prototype, name, null)
    {
    }

    private ControllerProperty(ControllerPropertyContainer parent, NodeModel parentModel, Prototype prototype,
        string name, XElement? element) :
        base(new NodeModel(MyXName, element), parent, name)
    {
        Model.InitAndConnect(this, parentModel);

        prototype_ = prototype;
        // Both attributes are written on every construction, including for loaded elements.
        // IsRange maps to "Range", and anything else maps to "State".
        Model.DefineAttribute(TypeXName, prototype.IsRange ? RangeType : StateType, true);
        Model.DefineAttribute(TypeParamXName, prototype.GetDefinition(), true);
        // The value starts as a PropertyValue built from the prototype, and no saved value is read
        // from the element here.
        value_ = new PropertyValue(prototype);

        // Handler names are taken from the prototype at construction, and the Prototype setter
        // leaves this section as built.
        EventHandlerSection = new EventHandlerSection(this, Model, Model.GetChildElement(Scripting.EventHandlerSection.GetXName()), GetEventHandlerNames(prototype));
        AddChild(EventHandlerSection);
    }

    /// <summary>
    /// Resolved on each access by walking up to the nearest ControllerDocument ancestor.
    /// </summary>
    public ControllerDocument Controller => SolutionSupport.GetAncestor<ControllerDocument>(this);
    public IControlNode ControlNode => Controller;
    public string Section => "Properties";

    public Prototype Prototype
    {
        get => prototype_;
        set
        {
            if (value == prototype_)
                return;

            prototype_ = value;
            Model.SetAttribute(TypeXName, value.IsRange ? RangeType : StateType);
            Model.SetAttribute(TypeParamXName, value.GetDefinition());

            var oldValue = value_;
            value_ = new PropertyValue(prototype_);

            RaisePropertyChanged();

            // Value change notification and the broadcast happen only when the fresh value differs
            // from the old one. For example, switching between prototypes with equal defaults
            // raises only the Prototype change.
            if (value_ == oldValue)
                return;

            RaisePropertyChanged(nameof(Value));
            Solution.OnNodeBroadcast(Controller, BroadcastOperation.ValueChanged, new BroadcastValueChangedArgs(this, value_));
        }
    }
    private Prototype prototype_;

    public PrototypeType GetPrototypeType() => prototype_.PrototypeType;

    public PropertyValue Value
    {
        get => value_;
        set
        {
            if (value == value_)
                return;

            // Validation happens before the lock check, so an invalid value throws even during a
            // cyclic update.
            if (!prototype_.ValidateValue(value))
                throw new InvalidOperationException();

            // If a broadcast listener sets this same property again, the inner set is logged and
            // ignored instead of recursing, and the outer set still completes.
            if (valueUpdateLock_)
            {
                AppLog.Append("Cyclic update of " + SolutionSupport.GetGlobalName(this) + " detected");
                return;
            }

            valueUpdateLock_ = true;
            try
            {
                value_ = value;
                Solution.OnNodeBroadcast(Controller, BroadcastOperation.ValueChanged, new BroadcastValueChangedArgs(this, value_));
            }
            finally
            {
                // The lock is cleared even if the broadcast throws.
                valueUpdateLock_ = false;
            }

            // Raised after the lock is cleared, and only on the non-cyclic path.
            RaisePropertyChanged();
        }
    }
    private PropertyValue value_;
    private bool valueUpdateLock_;

    /// <summary>
    /// These compile only because double and string convert implicitly to PropertyValue, and they
    /// go through the same validation and broadcast as Value.
    /// </summary>
    public void SetValue(double number) => Value = number;
    public void SetValue(string state) => Value = state;

    public EventHandlerSection EventHandlerSection { get; }

    private static readonly IReadOnlyList<string> RangeEventNames = new[] { "Set" };

    /// <summary>
    /// A range gets the single handler "Set". A state gets one handler per state name, copied into
    /// a new list, so states On and Off give handlers On and Off. Any other type throws.
    /// </summary>
    public static IReadOnlyList<string> GetEventHandlerNames(Prototype prototype)
    {
        if (prototype.PrototypeType == PrototypeType.Range)
            return RangeEventNames;
        if (prototype.PrototypeType == PrototypeType.State)
            return ((StatePrototype)prototype).States.Select(state => state).ToList();
        throw new NotSupportedException();
    }
}
