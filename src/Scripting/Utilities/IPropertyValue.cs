/*
 * Property value that can be read as a range number or as a state name.
 */
namespace Scripting.Utilities;

internal interface IPropertyValue
{
    bool IsRangeValue { get; }
    double AsRangeValue { get; }
    
    bool IsState { get; }
    
    string AsState { get; }
}
