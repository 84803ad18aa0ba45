using System;
using Scripting.Controllers;
using BelroTra.ViewModels.Controllers;


namespace BelroTra.ViewModels.MetaCompiler;

/// <summary>
/// Pairs a design controller with a found physical controller and decides once, at construction,
/// whether the design can be programmed into it.
/// </summary>
internal record ControllerLink
{
    private readonly ControllerDocument controller_;
    private readonly PhysicalController physicalController_;
    private readonly bool canProgram_;

    public ControllerLink(ControllerDocument controller, PhysicalController physicalController)
    {
        // Save controller and physical entity
        controller_ = controller;
        physicalController_ = physicalController;

        // Compare types, which can be specific or generic
        var controllerDesc = controller.ControllerDesc;
        var physicalControllerDesc = physicalController.ControllerDesc;
        // A specific physical model must match the design model exactly, case included; a generic
        // model only needs the same family.
        if (!physicalControllerDesc.IsGenericModel)
        {
            canProgram_ = string.Equals(controllerDesc.Model, physicalControllerDesc.Model, StringComparison.Ordinal);
        }
        else
        {
            canProgram_ = controllerDesc.Family == physicalControllerDesc.Family;
        }
    }

    /// <summary>
    /// The Nebula controller being linked
    /// </summary>
    public ControllerDocument Controller
    {
        get { return controller_; }
    }

    /// <summary>
    /// The physical controller being linked to
    /// </summary>
    public PhysicalController PhysicalController
    {
        get { return physicalController_; }
    }

    /// <summary>
    /// Returns true if the physical controller can be programmed with the design controller's
    /// image.  This is not always true since the application is controller specific, and there
    /// may not be a controller on the network of the same type as the design controller.  For
    /// example, if the design is for a Nebula 48HD (a switch/light house), the network may the
    /// wrong type, and will report back a type mismatch.  We could still try to program it
    /// anyway...
    /// </summary>
    public bool CanProgram
    {
        get { return canProgram_; }
    }

    /// <summary>
    /// Being async void, exceptions thrown after the await reach the synchronization context and
    /// not the caller. The CanProgram check throws before any await.
    /// </summary>
    public async void Program()
    {
        if (!CanProgram)
        {
            throw new InvalidOperationException();
        }
        await PhysicalController.Program(Controller);
    }
}
