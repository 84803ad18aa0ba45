/*
 * Derives 32-bit ids for controller elements by hashing their type and name with CRC32C, and
 * exposes the tracked properties of a shared GlobalTable. A top-level id hashes type, ':' and
 * name. A nested id feeds '^', type, ':' and name into CRC32C seeded with the parent's id, so ids
 * chain: a button from its page, a property from its control node. Ids depend only on names, so
 * elements with the same type and name path get the same id, and renaming anything changes every
 * id built on it.
 */
using System;
using System.Collections.Generic;
using Scripting.Utilities;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.Buttons;


namespace BelroTra.ViewModels.MetaCompiler;

sealed class ControllerTable
{
    private static readonly byte[] ColonSeperator = new byte[] { Convert.ToByte(':') };
    private static readonly byte[] HatSeperator = new byte[] { Convert.ToByte('^') };

    public ControllerTable(GlobalTable globalTable, ControllerDocument controller, bool selectedController)
    {
        GlobalTable = globalTable;
        Controller = controller;
        SelectedController = selectedController;
    }

    public GlobalTable GlobalTable { get; }

    public ControllerDocument Controller { get; }

    public bool SelectedController { get; }

    public void Build()
    {
    }


    public IReadOnlyList<IProperty> TrackedProperties
    {
        get { return GlobalTable.TrackedProperties; }
    }

    public IEnumerable<IProperty> GetTrackedProperties()
    {
        return GlobalTable.GetTrackedProperties();
    }


    /// <summary>
    /// Each Compute call passes the previous value as the seed, so the order type, ':', name
    /// matters.
    /// </summary>
    private static uint CreateId(string type, string name)
    {
        var id = CRC32C.Compute(type);
        id = CRC32C.Compute(ColonSeperator, id);
        id = CRC32C.Compute(name, id);
        return id;
    }
    /// <summary>
    /// The '^' step comes first, seeded with the parent id, setting the child's hash apart from its
    /// parent's.
    /// </summary>
    private static uint CreateId(string type, string name, uint baseId)
    {
        var id = CRC32C.Compute(HatSeperator, baseId);
        id = CRC32C.Compute(type, id);
        id = CRC32C.Compute(ColonSeperator, id);
        id = CRC32C.Compute(name, id);
        return id;
    }

    public static uint GetIOPortId(IOPortDocument port)
    {
        return CreateId("IOPort", port.Name);
    }

    /// <summary>
    /// Hashes the literal "EventHandler:" then the name. GetEventHandlerId does the same after '^',
    /// seeded with a base id such as an I/O port id.
    /// </summary>
    public static uint GetBaseEventHandlerId(EventHandlerDocument eventHandler)
    {
        var id = CRC32C.Compute("EventHandler:");
        id = CRC32C.Compute(eventHandler.Name, id);
        return id;
    }
    public static uint GetEventHandlerId(EventHandlerDocument eventHandler, uint baseId)
    {
        var id = CRC32C.Compute("^EventHandler:", baseId);
        id = CRC32C.Compute(eventHandler.Name, id);
        return id;
    }
    /// <summary>
    /// Two levels: 'ControlAgent' with the node name, then 'Property' with the property name.
    /// </summary>
    public static uint GetPropertyId(IProperty property)
    {
        var controlNode = property.ControlNode;
        var id = CreateId("ControlAgent", controlNode.Name);
        id = CreateId("Property", property.Name, id);
        return id;
    }

    /// <summary>
    /// There is no type prefix, so a state id equals CreateStringId of the same text.
    /// </summary>
    public static uint GetStateId(string stateName)
    {
        return CreateStringId(stateName);
    }

    public static uint GetSetPropertyControlId(IProperty property, string stateName)
    {
        var id = GetPropertyId(property);
        id = CreateId("Set", stateName, id);
        return id;
    }

    public static uint GetSetPropertyEventHandlerId(IProperty property, string stateName)
    {
        var id = GetPropertyId(property);
        id = CreateId("EventHandler", stateName, id);
        return id;
    }

    public static uint GetGetPropertyControlId(IProperty property)
    {
        var id = GetPropertyId(property);
        // Get ids use the fixed name "?", so each property has one.
        id = CreateId("Get", "?", id);
        return id;
    }

    public static uint GetActionId(IAction action)
    {
        var controlNode = action.ControlNode;
        var id = CreateId("ControlAgent", controlNode.Name);
        id = CreateId("Action", action.Name, id);
        return id;
    }

    public static uint GetActionControlId(IAction action)
    {
        // Same value as GetActionId.
        return GetActionId(action);
    }

    public static uint GetTimerId(TimerDocument timer)
    {
        return CreateId("Timer", timer.Name);
    }

    public static uint GetPageId(PageDocument page)
    {
        return CreateId("Page", page.Name);
    }

    public static uint GetButtonId(ButtonDocument button)
    {
        // Recomputes the page id. The overload taking pageId gives the same result when passed
        // GetPageId(button.Page).
        var pageId = GetPageId(button.Page);
        var buttonId = CreateId("Button", button.Name, pageId);
        return buttonId;
    }
    public static uint GetButtonId(ButtonDocument button, uint pageId)
    {
        var buttonId = CreateId("Button", button.Name, pageId);
        return buttonId;
    }

    public static uint GetStyleId(ButtonStyle style)
    {
        return CreateId("Style", style.Name);
    }

    public static uint GetVisualStateId(VisualState visualState)
    {
        // Finds the enclosing ButtonStyle to seed the id.
        var styleId = GetStyleId(visualState.GetAncestor<ButtonStyle>());
        var visualStateId = CreateId("VisualState", visualState.Name, styleId);
        return visualStateId;
    }

    public static uint GetVisualStateId(VisualState visualState, uint styleId)
    {
        var visualStateId = CreateId("VisualState", visualState.Name, styleId);
        return visualStateId;
    }

    public static uint CreateStringId(string s)
    {
        return CRC32C.Compute(s);
    }
}
