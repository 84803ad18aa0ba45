namespace BelroTra.ViewModels.Buttons;

/// <summary>The different kinds of buttons that can exist.</summary>
internal enum ButtonType
{
    /// <summary>
    /// The button supports 2 visual states per label (a normal visual state and an 'alt' visual state).
    /// Each label defines a pattern that contains a list of either States (page) or Actions (tool) Ids to fire on subsequent presses.
    /// This loops back to the first pattern in the list after reaching the end.
    /// </summary>
    Basic,
    
    /// <summary>
    /// The button contains 2 visual states per 'level' (or 4 visual states per label).
    /// The first label is activated when it's 'level' is Off, the second label is activated when it's 'level' is On, the third label is activated when it's 'level' is 'Alt',
    /// and the fourth label is activated when it's 'level' is 'Alt'.
    /// </summary>
    MultiLevel,
    
    /// <summary>
    /// Same as a Basic button, except the next pattern won't fire until the '.Up' event is triggered.
    /// </summary>
    Action,
    
    /// <summary>
    /// Same as a MultiLevel button, except the next pattern won't fire until the '.Up' event is triggered.
    /// </summary>
    MultiAction,
    
    /// <summary>The same as an Action button, except it pops back to the first pattern after reaching the end of the list.</summary>
    Toggle,
    
    /// <summary>The same as a Toggle button, except it doesn't support the second visual state.</summary>
    Radio,
    
    /// <summary>
    /// These four members have no summary, so their behaviour is defined only by the code that
    /// handles them.
    /// </summary>
    HalfSpin,
    SwitchPage,
    BasicRotary,
    ControlRotary,
}
