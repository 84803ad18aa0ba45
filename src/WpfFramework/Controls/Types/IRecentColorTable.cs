/*
 * Observable read-only list of recent colours with a capacity and a promote operation.
 */
using System.Windows.Media;
using WpfFramework.Mvvm.Collections;

namespace WpfFramework.Controls.Types;

internal interface IRecentColorTable: IObservableReadOnlyList<Color>
{
    public int Capacity { get; }

    void PromoteColor(Color color);
}
