/*
 * Minimal dashboard section that adds no behaviour and starts disabled by default.
 */
using BelroTra.ViewModels;

namespace BelroTra.Dashboard.ViewModels;

internal class TestSection: SectionBase
{
    public TestSection(MainViewModel mvm, string title, bool isEnabled = false)
        : base(mvm, title, isEnabled) { }
}
