using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace WpfFramework.Mvvm.Collections
{
    /// <summary>
    /// A list that reports its changes. IList is included so that WPF's item controls bind to it
    /// directly; Count and the indexer are declared again so that reads are not ambiguous between
    /// IReadOnlyList&lt;T&gt; and IList.
    /// </summary>
    internal interface IObservableReadOnlyList<T> : IReadOnlyList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        new int Count { get; }

        new T this[int index] { get; }
    }
}
