/*
 * Lock whose Lock call returns an operation scope object.
 */
namespace WpfFramework.Utilities;

internal interface ISimpleLock
{
    IOperationScope Lock();
}
