using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Media;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.ViewModels.ViewInjection;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels;

/// <summary>
/// Tree navigation, load-state checks and the naming rules shared by every node of a solution.
/// </summary>
internal static class SolutionSupport
{
    /// <summary>
    /// Separates the node and element names in a global reference, as stored in the solution file.
    /// Valid names never contain it, so a reference always splits back into its two names.
    /// </summary>
    private const char GlobalRefSeparator = '/';

    /// <summary>
    /// Separates the node and element names in a global name, as shown to the user.
    /// </summary>
    private const char GlobalNameSeparator = '.';

    #region Tree navigation

    public static SolutionDocument GetSolution(this INode node)
        => GetAncestorOrSelf<SolutionDocument>(node);

    /// <summary>
    /// The nearest proper ancestor of type T; throws when there is none.
    /// </summary>
    public static T GetAncestor<T>(this INode node) where T : class
        => TryFindAncestor(node, out T? ancestor) ? ancestor : throw new InvalidOperationException();

    public static T GetAncestorOrSelf<T>(this INode node) where T : class
        => TryFindAncestorOrSelf(node, out T? ancestor) ? ancestor : throw new InvalidOperationException();

    public static bool TryFindAncestor<T>(this INode node, [NotNullWhen(true)] out T? ancestor) where T : class
    {
        if (node.TryGetParent(out var parent))
            return TryFindAncestorOrSelf(parent, out ancestor);

        ancestor = null;
        return false;
    }

    public static bool TryFindAncestorOrSelf<T>(this INode node, [NotNullWhen(true)] out T? ancestor) where T : class
    {
        for (INode? current = node; current is not null; current.TryGetParent(out current))
        {
            if (current is T found)
            {
                ancestor = found;
                return true;
            }
        }

        ancestor = null;
        return false;
    }

    /// <summary>
    /// True when the node and every ancestor up to the root are selected, so the node is on screen.
    /// </summary>
    public static bool GetIsSelectedToRoot(this INode node)
    {
        for (INode? current = node; current is not null; current.TryGetParent(out current))
        {
            if (!current.IsSelected)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Removes the node from its container when the user may delete it.
    /// </summary>
    public static void Delete(INode node)
    {
        if (node.UserCanDelete && node.Parent is IContainerNode container)
            container.RemoveChild(node);
    }

    /// <summary>
    /// Shows the form registered for the factory's type and returns whether the user confirmed it.
    /// </summary>
    public static async Task<bool> ShowChildFactoryFormAsync(this IChildFactory factory)
    {
        var formInterface = typeof(IChildFactoryForm<>).MakeGenericType(factory.GetType());
        var form = factory.GetServiceType(formInterface).Construct();
        var showFormAsync = formInterface.GetMethod(nameof(IChildFactoryForm<IChildFactory>.ShowFormAsync))!;
        return await (Task<bool>)showFormAsync.Invoke(form, new object[] { factory })!;
    }

    #endregion

    #region Load state

    public static bool IsLoadedOrLoading(this LoadState loadState)
        => loadState is LoadState.Loaded or LoadState.Loading;

    /// <summary>
    /// Throws while the node is loading or unloading.
    /// </summary>
    public static void AssertStableLoadState(this INode node)
    {
        if (node.LoadState is LoadState.Loading or LoadState.Unloading)
            throw new InvalidOperationException();
    }

    /// <summary>
    /// Children may be added or removed while the node itself is loaded or unloaded, whatever state
    /// its ancestors are in.
    /// </summary>
    public static void AssertSubTreeModifiable(this INode node)
        => AssertStableLoadState(node);

    public static void AssertUnloadedAndSubTreeModifiable(INode node)
    {
        if (node.LoadState != LoadState.Unloaded)
            throw new InvalidOperationException();
    }

    #endregion

    #region Names

    /// <summary>
    /// The type's [DisplayName] and the node's name, for example "Page Startup".
    /// </summary>
    public static string GetTypePlusName(this INode node)
    {
        var type = node.GetType();
        var typeName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;
        return typeName + " " + node.Name;
    }

    public static bool NameMatch(string name, ISupportName node)
        => string.Equals(name, node.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A name is not empty, has no white space at either end and holds no control character, no
    /// quote or backslash (it goes into Lua strings unescaped) and no global reference separator.
    /// </summary>
    public static bool ValidateName(string name)
        => name.Length != 0
            && !char.IsWhiteSpace(name[0])
            && !char.IsWhiteSpace(name[^1])
            && !name.Any(c => char.IsControl(c) || c is '"' or '\\' or GlobalRefSeparator);

    /// <summary>
    /// The name itself when no sibling has it; otherwise the name with the first free number, so
    /// "Page" gives "Page 2" and "Page 2" gives "Page 3".
    /// </summary>
    public static string GetUniqueName(string name, IEnumerable<ISupportName> siblings)
        => GetUniqueName(name, candidate =>
        {
            foreach (var sibling in siblings)
            {
                if (candidate.Equals(sibling.Name, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        });

    public static string GetUniqueName(string key, Func<ReadOnlySpan<char>, bool> isUnique)
    {
        if (isUnique(key))
            return key;

        var stem = key.TrimEnd("0123456789".ToCharArray());
        var number = stem.Length != key.Length && int.TryParse(key.AsSpan(stem.Length), out var n) ? n + 1 : 2;
        stem = stem.TrimEnd();

        while (true)
        {
            var candidate = stem + " " + number++;
            if (isUnique(candidate))
                return candidate;
        }
    }

    public static string GetGlobalName(string node, string element)
        => node + GlobalNameSeparator + element;

    public static string GetGlobalName(this IElement element)
        => GetGlobalName(element.ControlNode.Name, element.Name);

    public static string GetGlobalRef(string node, string element)
        => node + GlobalRefSeparator + element;

    public static string GetGlobalRef(this IElement element)
        => GetGlobalRef(element.ControlNode.Name, element.Name);

    /// <summary>
    /// Splits a reference made by GetGlobalRef; false when it does not hold two names.
    /// </summary>
    public static bool DeconstructGlobalRef(string globalRef, [NotNullWhen(true)] out string? node,
        [NotNullWhen(true)] out string? element)
    {
        var separator = globalRef.IndexOf(GlobalRefSeparator);
        if (separator <= 0 || separator == globalRef.Length - 1)
        {
            node = element = null;
            return false;
        }

        node = globalRef[..separator];
        element = globalRef[(separator + 1)..];
        return true;
    }

    /// <summary>
    /// The name a font is stored and sorted under.
    /// </summary>
    public static string GetName(this FontFamily font)
        => font.Source;

    #endregion
}
