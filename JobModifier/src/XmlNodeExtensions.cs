/*
 * Helpers that add or update an XCPT element under a node and set its syntax and xml:space
 * attributes. AddOrModifyXcptNode finds or creates the element and sets its text. It then passes
 * the optional syntax and space settings to AddOrModifyAttributes, which skips any attribute whose
 * value is null.
 */
using Contracts;
using System;
using System.Linq;
using System.Xml;

namespace JobModifier
{
	internal static class XmlNodeExtensions
	{
		public static void AddOrModifyXcptNode(this XmlNode destinationNode, string name, string innerValue, Syntax? syntaxValue = default, bool preserveSpaces = false, bool addIfExists = false)
		{
			// The "//name" query searches the whole owner document, not only destinationNode's
			// children, so an existing element anywhere is reused. Setting addIfExists forces a
			// new child instead.
			XmlNode node = destinationNode.SelectSingleNode($"//{name}");

			if (addIfExists || node == null)
			{
				node = destinationNode.OwnerDocument.CreateElement(name);
				destinationNode.AppendChild(node);
			}

			// A null innerValue leaves any existing text unchanged.
			if (innerValue != null)
			{
				node.InnerText = innerValue;
			}

			AddOrModifyAttributes(node, syntaxValue, preserveSpaces);
		}

		private static void AddOrModifyAttributes(XmlNode node, Syntax? syntaxValue, bool preserveSpaces)
		{
			AddOrModifyAttribute(node, "syntax", syntaxValue.HasValue ? syntaxValue.Value.ToXmlString() : null, false);
			// Only the space attribute gets the reserved xml prefix and namespace, giving
			// xml:space="preserve".
			AddOrModifyAttribute(node, "space", preserveSpaces ? "preserve" : null, true);
		}

		private static void AddOrModifyAttribute(XmlNode node, string attributeName, string value, bool decorateWithNamespace)
		{
			if (value == null) { return; }

			XmlAttribute attribute;
			if (decorateWithNamespace)
			{
				attribute = node.OwnerDocument.CreateAttribute("xml", attributeName, "http://www.w3.org/XML/1998/namespace");
			}
			else
			{
				attribute = node.OwnerDocument.CreateAttribute(attributeName);
			}

			attribute.Value = value;
			// If the node already has an attribute with the same name, Append removes it and adds
			// the new one.
			node.Attributes.Append(attribute);
		}

		/// <summary>
		/// Four values are lowercased, so MapAttr gives "mapattr", and OneSetOf gives "1setOf".
		/// Dynamic and any other value give an empty string, which is still written as syntax=""
		/// because only null is skipped.
		/// </summary>
		public static string ToXmlString(this Syntax syntax)
		{
			switch (syntax)
			{
				case Syntax.Integer:
				case Syntax.String:
				case Syntax.Enum:
				case Syntax.MapAttr:
					return syntax.ToString().ToLowerInvariant();

				case Syntax.OneSetOf:
					return "1setOf";

				case Syntax.Dynamic:
				default:
					return string.Empty;
			}
		}
	}
}
