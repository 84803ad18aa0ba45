/*
 * Rejects null, empty or whitespace-only strings unless AllowEmpty is true; it checks nothing
 * else.
 */
using BelroTra.ViewModels;
using System.Globalization;
using System.Windows.Controls;

namespace BelroTra.Views.ValidationRules;
class StringValidator : ValidationRule
{
    public StringValidator() { }
    public bool AllowEmpty { get; set; }
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // A non-string value becomes null through as, so it also counts as empty.
        if (!AllowEmpty && string.IsNullOrWhiteSpace(value as string))
            return new ValidationResult(false, "Cannot be empty.");

        return ValidationResult.ValidResult;
    }
}
