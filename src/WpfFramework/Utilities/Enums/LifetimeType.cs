namespace WpfFramework.Utilities.Enums;

/// <summary>
/// Lifetime types when there is a code relationship between a source and a target object.<br/>
/// <br/>
/// Allows the automatic location of additional resource in the logical tree.<br/>
/// Allows the automatic usage of shared resource.
/// </summary>
public enum LifetimeType
{
    /// <summary>Normal behaviour. Resources are searched in the object, the Window, the Application and the Theme (if any)</summary>
    Default,
    
    /// <summary>
    /// For lifetime controls and bindings, where it's known the source will always outlive the target (or the target will not exist without the source).<br/>
    /// <br/>
    /// Resource are only searched for in the source object of the relationship (not the Window or Application or Theme).
    /// </summary>
    SourceOutlivesTarget
}
