/*
 * Implemented by objects that expose their own event handler section.
 */
namespace BelroTra.ViewModels.Scripting;

internal interface IHaveEventHandlers
{
    EventHandlerSection EventHandlerSection { get; }
}
