/*
 * The KD controller type. It supplies the element name "KD", and its constructors reject a
 * descriptor of another family. A name-only constructor fills in a fixed descriptor, and
 * ControllerContainer uses it for new KD controllers.
 */
using System.Xml.Linq;
using BelroTra.Models;
using Scripting.Controllers;

namespace BelroTra.ViewModels.Controllers;

internal class KDController :
    ControllerDocument
{
    private static readonly XName MyXName = "KD";
    public static XName GetXName() => MyXName;

    /// <summary>
    /// Created once from the "KD8" model string and shared by every controller built through the
    /// name-only constructor.
    /// </summary>
    private static readonly ControllerDesc controllerDesc_ = ControllerDesc.CreateEx("KD8");

    public KDController(ControllerContainer parent, NodeModel parentModel, string name) :
        this(parent, parentModel, controllerDesc_, name)
    {
    }

    public KDController(ControllerContainer parent, NodeModel parentModel, ControllerDesc controllerDesc,
        string name) :
        base(parent, parentModel, controllerDesc, MyXName, null, name)
    {
        // The check runs after the base constructor has built the children.
        if (controllerDesc.Family != ControllerFamily.KD)
            throw new ArgumentException();
    }

    public KDController(ControllerContainer parent, NodeModel parentModel, ControllerDesc controllerDesc,
        XElement element) :
        base(parent, parentModel, controllerDesc, MyXName, element)
    {
        if (controllerDesc.Family != ControllerFamily.KD)
            throw new ArgumentException();
    }
}
