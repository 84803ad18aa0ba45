/*
 * Collects the properties a solution tracks: each controller's properties, followed by the
 * properties of devices that are connected. The list is built on the first read of
 * TrackedProperties and then cached, so devices that connect or disconnect later are not
 * reflected. Once that cache exists, GetTrackedProperties streams the cached list instead of
 * querying the solution again.
 */
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Devices;
using System.Collections.Generic;
using System.Linq;

namespace BelroTra.ViewModels.MetaCompiler;

internal sealed class GlobalTable
{
    private List<IProperty> trackedProperties_;

    public GlobalTable(SolutionDocument solution)
    {
        Solution = solution;
    }

    public SolutionDocument Solution { get; }

    public IReadOnlyList<IProperty> TrackedProperties
        => trackedProperties_ ??= [.. GetTrackedProperties()];

    public IEnumerable<IProperty> GetTrackedProperties()
    {
        if (trackedProperties_ is not null)
        {
            foreach (var item in trackedProperties_)
            {
                yield return item;
            }

            yield break;
        }

        var controlNodeManager = Solution.GetControlNodeManager();

        var controlProperties = controlNodeManager.Controllers.SelectMany(controller => controller.GetProperties());
        foreach (var item in controlProperties)
        {
            yield return item;
        }

        // Devices that are not connected contribute no properties.
        var deviceProperties = controlNodeManager.GetDevices()
            .Where(device => device.IsConnected)
            .SelectMany(device => device.GetProperties());
        foreach (var item in deviceProperties)
        {
            yield return item;
        }
    }
}
