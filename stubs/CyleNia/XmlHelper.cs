// Stand-in for the maker's CyleNia library (not served by any registry): the XML helpers that
// AutoOptimizer calls, rebuilt from its calls.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace CyleNia.XML
{
	public static class XmlHelper
	{
		/// <summary>The index-th child element; declarations, comments and whitespace don't count.</summary>
		public static XmlNode Node(XmlNode parent, int index)
		{
			return Elements(parent).Skip(index).FirstOrDefault();
		}

		public static XmlNode Node(XmlNode parent, string name)
		{
			return Elements(parent).FirstOrDefault(child => child.Name == name);
		}

		public static XmlNode Node(List<XmlNode> parents, string name)
		{
			return parents.Select(parent => Node(parent, name)).FirstOrDefault(node => node != null);
		}

		private static IEnumerable<XmlNode> Elements(XmlNode parent)
		{
			if (parent == null)
				return Enumerable.Empty<XmlNode>();
			return parent.ChildNodes.Cast<XmlNode>().Where(child => child.NodeType == XmlNodeType.Element);
		}

		public static string Property(XmlNode node, string name, string defaultValue)
		{
			var attribute = node?.Attributes?[name];
			return attribute == null ? defaultValue : attribute.Value;
		}

		public static bool Property(XmlNode node, string name, bool defaultValue)
		{
			bool result;
			return bool.TryParse(Property(node, name, null), out result) ? result : defaultValue;
		}

		public static int Property(XmlNode node, string name, int defaultValue)
		{
			int result;
			return int.TryParse(Property(node, name, null), NumberStyles.Integer, CultureInfo.InvariantCulture,
				out result) ? result : defaultValue;
		}

		public static double Property(XmlNode node, string name, double defaultValue)
		{
			double result;
			return double.TryParse(Property(node, name, null), NumberStyles.Float, CultureInfo.InvariantCulture,
				out result) ? result : defaultValue;
		}

		/// <summary>The document in these bytes, or null when they are empty or not XML.</summary>
		public static XmlDocument Get(byte[] body)
		{
			if (body == null || body.Length == 0)
				return null;
			try
			{
				var document = new XmlDocument();
				document.LoadXml(System.Text.Encoding.UTF8.GetString(body));
				return document;
			}
			catch (XmlException)
			{
				return null;
			}
		}

		public static string Text(XmlNode node, string defaultValue)
		{
			return node == null ? defaultValue : node.InnerText;
		}

		public static XmlElement NewNode(XmlNode parent, string name)
		{
			var document = parent as XmlDocument ?? parent.OwnerDocument;
			return (XmlElement)parent.AppendChild(document.CreateElement(name));
		}
	}
}
