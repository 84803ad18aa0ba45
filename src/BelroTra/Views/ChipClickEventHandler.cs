namespace BelroTra.Views;

/// <summary>Defines the method that handles Click events on Chips in a ChipPanel.</summary>
internal delegate void ChipClickEventHandler(object sender, ChipClickEventArgs e);
