/*
 * Exposes a wrapped XElement and its child elements, optionally filtered by name.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BelroTra.Models;

internal interface IXmlElement
{
    bool HasChildElements { get; }
    XElement GetElement();
    
    XElement? GetChildElement(XName elementName);
    IEnumerable<XElement> GetChildElements(XName? elementName = null);
}
