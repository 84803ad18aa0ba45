/*
 * The KCS controller type. It supplies the element name "KCS", and both constructors, one for a
 * new controller by name and one for a loaded element, reject a descriptor of another family.
 */
using System.Xml.Linq;
using BelroTra.Models;
using Scripting.Controllers;

namespace BelroTra.ViewModels.Controllers;

internal class KCSController :
    ControllerDocument
{
    private static readonly XName MyXName = "KCS";

    public static XName GetXName() => MyXName;

    public KCSController(ControllerContainer parent, NodeModel parentModel, ControllerDesc controllerDesc,
        string name) :
        base(parent, parentModel, controllerDesc, MyXName, null, name)
    {
        // The check runs after the base constructor, so the children are already built when the
        // ArgumentException is thrown.
        if (controllerDesc.Family != ControllerFamily.KCS)
            throw new ArgumentException();
    }

    public KCSController(ControllerContainer parent, NodeModel parentModel, ControllerDesc controllerDesc,
        XElement element) :
        base(parent, parentModel, controllerDesc, MyXName, element)
    {
        if (controllerDesc.Family != ControllerFamily.KCS)
            throw new ArgumentException();
    }
}
