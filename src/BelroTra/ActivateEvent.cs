/*
 * Declares an activated/deactivated enum and a matching event-handler delegate signature.
 */
namespace BelroTra;

public enum ActivateAction
{
    Activated,
    Deactivated
}

public delegate void ActivateEventHandler(object sender, ActivateEventArgs e);
