/*
 * WPF validation rule that fails any value whose text form is empty, treating null as empty, and
 * passes everything else.
 */
using System.Windows.Controls;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        ValidationResult validationResult = new ValidationResult(true, null);
        if (value == null)
        {
            // Mapping null to an empty string lets the ToString length check below run without a
            // null reference.
            value = string.Empty;
        }
        
        if (value.ToString().Length <= 0)
        {
            validationResult = new ValidationResult(false, "Must specify a valid folder");
        }
        
        return validationResult;
    }
}
