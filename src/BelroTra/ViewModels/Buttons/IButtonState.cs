/*
 * Contract for a button state: value from its name, validity and activity.
 */
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons {
interface IButtonState : ISupportName {
  string GetValue() => Name;
  bool IsValid { get; }
  bool IsActive { get; set; }
}
}
