/*
 * Callbacks that report, by offset in source text, where each device, port, property, action,
 * page, style, visual state or timer reference is found.
 */
namespace Scripting.Compiler;

internal interface ILuaTextProcessor
{
    void DeviceLocated(int offset, string device);
    void IOPortLocated(int offset, string port);
    void PropertyLocated(int offset, string device, string property);
    void ActionLocated(int offset, string device, string action);
    void PageLocated(int offset, string page);
    void ButtonStyleLocated(int offset, string style);
    
    void VisualStateLocated(int offset, string style, string visualState);
    void TimerLocated(int offset, string timer);
}
