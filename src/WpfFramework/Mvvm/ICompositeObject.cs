/*
 * Parent-child composite contract: a nullable parent getter and setter, child enumeration, and
 * adding or removing a child.
 */
using System.Collections.Generic;

namespace WpfFramework.Mvvm;

internal interface ICompositeObject
{
    ICompositeObject? GetParent();
    IEnumerable<ICompositeObject> GetChildren();
    
    void SetParent(ICompositeObject? parent);
    void AddChild(ICompositeObject child);
    void RemoveChild(ICompositeObject child);
}
