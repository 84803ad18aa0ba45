/*
 * Abstract theme source with a key, a display name that defaults to the key, a variant Guid and an
 * XML payload. Key and name matching ignore case, and GetVariantAsString returns the Guid's
 * default string form.
 */
using System.Xml.Linq;

namespace BelroTra.ViewModels.Theming;

internal abstract class ThemeDocument
{
    protected static readonly XName MyXName = "Theme";
    protected static readonly XName VariantGuidXName = nameof(VariantGuid);

    public abstract string Key { get; }
    public virtual string Name => Key;
    public abstract Guid VariantGuid { get; }

    public abstract XElement GetElement();

    internal bool MatchesKey(ReadOnlySpan<char> s)
    {
        return s.Equals(Key, StringComparison.OrdinalIgnoreCase);
    }

    internal bool MatchesKeyOrName(ReadOnlySpan<char> s)
    {
        return s.Equals(Key, StringComparison.OrdinalIgnoreCase) || s.Equals(Name, StringComparison.OrdinalIgnoreCase);
    }

    public string GetVariantAsString()
    {
        return VariantGuid.ToString();
    }
}
