using System;

namespace WpfFramework.Utilities;

/// <summary>
/// A scope that holds an operation (a lock, a suspended notification) until it is disposed.
/// </summary>
internal interface IOperationScope : IDisposable
{
}
