/*
 * Checks the raw typed text, before any conversion, with ColorHelper.ValidateString; any value
 * that is not a string fails.
 */
using BelroTra.ViewModels.Theming;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Utilities;

namespace BelroTra.Views.ValidationRules;
class RgbValidator : ValidationRule
{
    /// <summary>
    /// RawProposedValue runs before conversion; false skips validation when the target updates.
    /// </summary>
    public RgbValidator() :  base(ValidationStep.RawProposedValue, false) { }
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {

        if (value is string text && ColorHelper.ValidateString(text, true))
            return ValidationResult.ValidResult;

        return new ValidationResult(false, "Cannot convert to colour.");
    }
}
