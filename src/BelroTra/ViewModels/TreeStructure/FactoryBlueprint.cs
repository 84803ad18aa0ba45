/*
 * Holds the name for a child about to be created, starting from a default made unique among the
 * given siblings. Setting Name from outside marks it explicit, after which ResetDefaultName leaves
 * it alone; until then a derived blueprint can swap in a new unique default.
 */
using System.Collections.Generic;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.TreeStructure;

internal class FactoryBlueprint : ObservableObject
{
    private string name_;

    public FactoryBlueprint(string defaultName, IReadOnlyCollection<ISupportName> siblings)
    {
        name_ = SolutionSupport.GetUniqueName(defaultName, siblings);
        Siblings = siblings;
    }

    public IReadOnlyCollection<ISupportName> Siblings { get; }

    public string Name
    {
        get => name_;
        set
        {
            if (value == name_)
                return;
            name_ = value;
            RaisePropertyChanged(nameof(Name));
            if (NameExplicitSet)
                return;
            NameExplicitSet = true;
            RaisePropertyChanged(nameof(NameExplicitSet));
        }
    }

    public bool NameExplicitSet { get; private set; }

    protected void ResetDefaultName(string name)
    {
        if (NameExplicitSet)
            return;
        name = SolutionSupport.GetUniqueName(name, Siblings);
        // Writes the field directly instead of going through the Name setter, so NameExplicitSet
        // stays false.
        this.UpdateProperty(ref name_, name, nameof(Name));
    }
}
