/*
 * Wraps an XML element whose presence under a parent element marks whether content exists. Setting
 * text or bytes attaches the element to the parent given through ParentElement, and removing
 * content detaches it. Text is written as one CDATA section and read back by joining all text and
 * CDATA descendants, while bytes are stored as Base64. The getters return null while the element
 * is detached, and a setter that attaches it throws unless ParentElement was set first.
 */
using System;
using System.Buffers.Text;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BelroTra.Models;

internal class ContentModel : ModelBase
{
	private XElement? parentElement_;
	private bool connectedToParent_;

	public ContentModel(XName elementName, XElement? element = null)
		: base(elementName, element)
	{
	}

	public IXmlElement ParentElement
	{
		set
		{
			// The parent can be given only once. An element already attached to another parent is
			// rejected, and one already under this parent counts as connected.
			if (parentElement_ != null)
				throw new InvalidOperationException();

			parentElement_ = value.GetElement();
			var actualParent = Element.Parent;
			if (actualParent != null)
			{
				if (actualParent != parentElement_)
					throw new InvalidOperationException();

				connectedToParent_ = true;
			}
		}
	}

	private void ConnectToParent()
	{
		// Repeated calls do nothing, so each setter can call this unconditionally.
		if (connectedToParent_)
			return;

		if (parentElement_ is null)
			throw new InvalidOperationException();

		connectedToParent_ = true;
		parentElement_.Add(Element);
	}

	private void DisconnectFromParent()
	{
		if (!connectedToParent_)
			return;

		if (parentElement_ is null)
			throw new InvalidOperationException();

		connectedToParent_ = false;
		Element.Remove();
	}

	public string? GetContent()
	{
		if (!connectedToParent_)
			return null;

		var builder = new StringBuilder();

		foreach (var element in Element.DescendantNodes())
		{
			// Any child element or other node kind makes the content non-text, so null is returned
			// instead of partial text.
			if (element.NodeType is XmlNodeType.Text or XmlNodeType.CDATA)
			{
				builder.Append(((XText)element).Value);
			}
			else
			{
				builder.Length = 0;
				return null;
			}
		}

		if (builder.Length != 0)
		{
			string content = builder.ToString();
			if (!string.IsNullOrWhiteSpace(content))
				return content;
		}

		// An element with no nodes, or with only whitespace such as "  ", yields an empty string.
		return string.Empty;
	}

	public byte[]? GetByteContent()
	{
		if (!connectedToParent_)
			return null;

		try
		{
			// Convert.FromBase64String skips the line breaks that SetContent inserts, so stored
			// bytes round-trip; malformed text yields null.
			return Convert.FromBase64String(Element.Value);
		}
		catch
		{
			return null;
		}
	}

	public void SetContent(string? content)
	{
		if (content is null)
		{
			RemoveContent();
			return;
		}

		// Whitespace-only text is stored as an empty but attached element, which GetContent reads
		// back as an empty string.
		if (string.IsNullOrWhiteSpace(content))
		{
			Element.RemoveNodes();
			ConnectToParent();
			return;
		}

		Element.RemoveNodes();
		Element.Add(new XCData(content));
		ConnectToParent();
	}

	public void SetContent(byte[]? content)
	{
		if (content is null)
		{
			RemoveContent();
			return;
		}

		Element.RemoveNodes();
		Element.SetValue(Convert.ToBase64String(content, Base64FormattingOptions.InsertLineBreaks));
		ConnectToParent();
	}

	public void RemoveContent()
	{
		Element.RemoveNodes();
		DisconnectFromParent();
	}
}
