/*
 * Form that shows itself for a child factory asynchronously and reports a boolean result.
 */
using System.Threading.Tasks;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.ViewInjection;

internal interface IChildFactoryForm<in TFactory>
    where TFactory: class, IChildFactory
{
    Task<bool> ShowFormAsync(TFactory factory);
}
