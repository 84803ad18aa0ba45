/*
 * Rename support: an editable live name that is committed separately.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface ISupportRename: ISupportName
{
    public string LiveName { get; set; }
    public bool CommitLiveNameRequired { get; }
    public void CommitLiveName();
}
