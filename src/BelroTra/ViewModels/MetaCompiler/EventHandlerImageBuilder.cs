/*
 * Compiles the event handler scripts of the controller and its nodes into byte code and packs them
 * into an image keyed by handler ID. Build visits, in order, the controller's own handlers, then
 * I/O ports, property listeners, properties, action execute handlers, pages with their buttons,
 * and timers. Handler IDs come from ControllerTable, derived from each node's base ID. Scripts
 * that fail to compile, or that compile to nothing, are dropped without error. Results collect in
 * byteCodeDb_, which Build empties at the end.
 */
using System;
using System.Collections.Generic;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Scripting;

namespace BelroTra.ViewModels.MetaCompiler;

internal class EventHandlerImageBuilder : ImageBuilder
{
    /// <summary>
    /// Maps handler ID to byte code for the current Build. Dictionary.Add throws ArgumentException
    /// if two handlers resolve to the same ID.
    /// </summary>
    private readonly Dictionary<uint, ReadOnlyMemory<byte>> byteCodeDb_ = new();

    public EventHandlerImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
        : base(binary, controllerTable)
    {
    }

    public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
    {
        // Controller-level handlers have no base ID and use GetBaseEventHandlerId instead.
        CompileAndAddEventHandlers(Controller);

        if (Controller.IOPorts is { } ioPorts)
        {
            foreach (var ioPort in ioPorts)
            {
                var baseId = ControllerTable.GetIOPortId(ioPort);
                CompileAndAddEventHandlers(ioPort, baseId);
            }
        }

        foreach (var plConnector in Controller.PropertyListeners)
        {
            // Listeners that point at no property are skipped.
            if (plConnector.PropertyPointer.Property is not { } plConnectorProperty)
            {
                continue;
            }

            var baseId = ControllerTable.GetPropertyId(plConnectorProperty);
            CompileAndAddEventHandlers(plConnector, baseId);
        }

        foreach (var property in Controller.Properties)
        {
            var baseId = ControllerTable.GetPropertyId(property);
            CompileAndAddEventHandlers(property, baseId);
        }

        foreach (var action in Controller.Actions)
        {
            var baseId = ControllerTable.GetActionId(action);
            // An action contributes only its execute handler, not a whole handler section.
            CompileAndAddEventHandler(action.GetExecute(), baseId);
        }

        foreach (var page in Controller.PageContainer.Pages)
        {
            var baseId = ControllerTable.GetPageId(page);
            CompileAndAddEventHandlers(page, baseId);

            foreach (var button in page.Buttons)
            {
                // Button IDs are derived from the owning page's ID.
                var buttonId = ControllerTable.GetButtonId(button, baseId);
                CompileAndAddEventHandlers(button, buttonId);
            }
        }

        foreach (var timer in Controller.Timers)
        {
            var baseId = ControllerTable.GetTimerId(timer);
            CompileAndAddEventHandlers(timer, baseId);
        }

        // With no handlers, the image is an empty array and no IndexedContentBuilder is created.
        if (byteCodeDb_.Count == 0)
        {
            image = Array.Empty<byte>();
        }
        else
        {
            // The table capacity equals the number of handlers collected.
            var builder = new IndexedContentBuilder(new byte[capacity], byteCodeDb_.Count);
            foreach (var (id, content) in byteCodeDb_)
            {
                builder.AddContent(id, content.Span);
            }

            image = builder.Finalize();
        }

        // Cleared so the next Build on this instance starts empty.
        byteCodeDb_.Clear();
        return true;
    }

    private void CompileAndAddEventHandlers(IHaveEventHandlers node)
    {
        foreach (var eventHandler in node.EventHandlerSection.EventHandlers)
        {
            CompileAndAddEventHandler(eventHandler);
        }
    }

    private void CompileAndAddEventHandler(EventHandlerDocument eventHandler)
    {
        if (!eventHandler.Script.Compile(out var byteCode))
        {
            return;
        }

        // Empty byte code is skipped, so a handler with no statements takes no table entry.
        if (byteCode.Length == 0)
        {
            return;
        }

        var baseId = ControllerTable.GetBaseEventHandlerId(eventHandler);
        byteCodeDb_.Add(baseId, byteCode);
    }

    private void CompileAndAddEventHandlers(IHaveEventHandlers node, uint baseId)
    {
        foreach (var eventHandler in node.EventHandlerSection.EventHandlers)
        {
            CompileAndAddEventHandler(eventHandler, baseId);
        }
    }

    /// <summary>
    /// Same skip rules as the overload above, but the ID is derived from baseId.
    /// </summary>
    private void CompileAndAddEventHandler(EventHandlerDocument eventHandler, uint baseId)
    {
        if (!eventHandler.Script.Compile(out var byteCode))
        {
            return;
        }

        if (byteCode.Length == 0)
        {
            return;
        }

        var id = ControllerTable.GetEventHandlerId(eventHandler, baseId);
        byteCodeDb_.Add(id, byteCode);
    }
}
