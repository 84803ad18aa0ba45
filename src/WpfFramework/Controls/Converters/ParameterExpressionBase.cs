/*
 * Base for boolean converters that hold a fallback Parameter for a null ConverterParameter.
 */
namespace WpfFramework.Controls.Converters
{
    internal abstract class ParameterExpressionBase : BoolConverterBase
    {
        protected ParameterExpressionBase()
        { }

        public object Parameter { get; set; }
    }
}
