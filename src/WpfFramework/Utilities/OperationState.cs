/*
 * Two-phase operation state: begun or completed.
 */
namespace WpfFramework.Utilities;

internal enum OperationState
{
    Begun,
    Completed
}
