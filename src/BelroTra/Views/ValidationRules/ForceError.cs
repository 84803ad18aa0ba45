/*
 * A WPF validation rule that reports ErrorMessage as an error whenever it is not blank, whatever
 * the bound value is.
 */
using System.Globalization;
using System.Windows.Controls;

namespace BelroTra.Views.ValidationRules;
class ForceError : ValidationRule
{
    public ForceError()
    {
        // Also run when the source updates the target, so the error shows as soon as the binding
        // loads.
        ValidatesOnTargetUpdated = true;
    }
    public string? ErrorMessage { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (string.IsNullOrWhiteSpace(ErrorMessage))
            return ValidationResult.ValidResult;

        return new ValidationResult(false, ErrorMessage);
    }
}
