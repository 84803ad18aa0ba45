/*
 * Groups dashboard sections in a fixed array and forwards licence activation to each of them in
 * order.
 */
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.ViewModels;

internal class SectionGroup : ObservableObject
{
    public SectionGroup(params SectionBase[] sections)
    {
        Sections = sections;
    }

    public SectionBase[] Sections { get; }

    public void OnLicenceActivated()
    {
        foreach (var section in Sections)
            section.OnLicenceActivated();
    }
}
