/*
 * Mutable list of snippet chips with a bulk AddRange method.
 */
using System.Collections.Generic;

namespace BelroTra.ViewModels.Scripting;

internal interface ISnippetChipList: IList<SnippetChip>
{
    void AddRange(params SnippetChip[] chips);
}
