/*
 * Chip that emits set_output, or pulse_output in pulse mode, for one of a controller's I/O ports.
 * The choices live in ports_, a list filled from the controller's port names and used directly as
 * the port parameter's state list, so renaming a port of that controller updates the choices and,
 * when that port was selected, the selection.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using WpfFramework.Mvvm.Collections;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal class IOPortChip : GenericChip
{
    private readonly ControllerDocument controller_;
    private readonly bool pulse_;
    private NotifyingList<string> ports_;

    public IOPortChip(SnippetGroup group, ControllerDocument controller, bool pulse = false)
        : base(group, !pulse ? "Set Ouput" : "Pulse Ouput")
    {
        controller_ = controller;
        pulse_ = pulse;
        SetParameters(controller, pulse);
    }

    [MemberNotNull(nameof(ports_))]
    private void SetParameters(ControllerDocument controller, bool pulse)
    {
        var ports = controller.IOPorts;
        ports_ = new NotifyingList<string>(ports.Count);
        ports_.AddRange(ports.Select(port => port.Name));

        var portParam = new GenericParam(this, "IO Port", ports_);
        var valueParam = new GenericParam(this, "Level", @"low", @"high");
        if (!pulse)
        {
            SetParameters(
                new[]
                {
                    portParam,
                    valueParam,
                }
            );
        }
        else
        {
            SetParameters(
                new[]
                {
                    portParam,
                    valueParam,
                    DelayChip.CreateDelayParameter(this, "Pulse length (ms)"),
                }
            );
        }
    }

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        base.OnNodeRenamed(node, args);

        if (node is not IOPortDocument port)
        {
            return;
        }

        var ancestorController = port.GetAncestor<ControllerDocument>();
        if (ancestorController != controller_)
        {
            return;
        }

        // PortNumber is treated as one-based, so port 2 maps to ports_[1].
        var portIndex = port.PortNumber - 1;
        var name = args.Name;
        if (name.Equals(ports_[portIndex], StringComparison.Ordinal))
        {
            return;
        }

        var portParam = Parameters[0];
        var oldRawValue = portParam.GetRawValue();

        // The list entry is replaced before the parameter is assigned, because the parameter
        // setter rejects names not already in its state list.
        ports_[portIndex] = args.Name;

        var previousName = args.PreviousName;
        // The selection follows the rename only if it held the old name; e.g. renaming B to C
        // while A is selected updates the choices but keeps A.
        if (oldRawValue != null && !previousName.Equals(oldRawValue, StringComparison.Ordinal))
        {
            return;
        }

        portParam.Value = name;
        RefreshLuaSnippet();
    }

    protected override string OnGetLuaSnippet()
    {
        var port = Parameters[0].GetValue();
        var level = Parameters[1].GetValue();
        if (!pulse_)
        {
            // Example with defaults and first port P1: set_output("P1", "low") or
            // pulse_output("P1", "low", 1); the pulse length is truncated to an integer.
            return $"set_output({port}, {level})\n";
        }
        
        var pulseMs = pulse_ ? Parameters[2].GetValueAsInt() : 0;
        return $"pulse_output({port}, {level}, {pulseMs})\n";
    }
}
