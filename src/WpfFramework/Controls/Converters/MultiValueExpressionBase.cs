/*
 * Base for multi-value boolean converters, adding an InvertValues flag.
 */
namespace WpfFramework.Controls.Converters
{
    internal abstract class MultiValueExpressionBase : BoolConverterBase
    {
        protected MultiValueExpressionBase()
        { }

        public bool InvertValues { get; set; }
    }
}
