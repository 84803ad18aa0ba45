/*
 * Holds a controller's timers. It loads TimerDocument children from XML and gives a freshly
 * created element a "General" timer that auto-starts on every trigger. New timers get a name that
 * is unique among the current children.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules;

internal class TimerContainer : ContainerNode<TimerDocument>
{
    public const int MaximumCount = 0x10;
    private const string MyTitle = "Timers";
    public static readonly XName MyXName = "Timers";

    public TimerContainer(ModuleOuterContainer parent, ControllerDocument controller, NodeModel controllerModel, XElement element) : base(new NodeModel(MyXName, element), parent, "Timers")
    {
        this.Model.InitAndConnect(this, controllerModel);
        this.LoadChildren(this.Create);
        // Only a new element gets the default timer, so loading a saved file adds no extra one.
        if (this.Model.IsNewElement)
        {
            TimerDocument value = new(this, this.Model, "General", null)
            {
                AutoStartAll = true
            };
            this.AddChild(value);
        }
    }

    public IReadOnlyList<TimerDocument> Timers => this.Children;

    private TimerDocument Create(XElement element)
    {
        // Elements with any other name produce no child.
        if (element.Name != TimerDocument.MyXName)
        {
            return null;
        }

        return new TimerDocument(this, Model, null, element);
    }

    protected override Task<TimerDocument> CreateAsync()
    {
        // The new name is based on "Unnamed" and made unique against the existing timers.
        var uniqueName = SolutionSupport.GetUniqueName(TimerDocument.MyDefaultName, this.Children);
        return Task.FromResult(new TimerDocument(this, this.Model, uniqueName, null));
    }
}
