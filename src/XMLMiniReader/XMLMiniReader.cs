using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace XMLMiniReader
{
	/// <summary>
	/// Turns XML text into a tree of XMLNodes; the parsing itself is done by System.Xml.
	/// </summary>
	public static class XMLParser
	{
		/// <summary>
		/// Returns the document node, whose children are the root elements (so paths start with the
		/// root tag, e.g. "LEVEL_DETAILS>0>NAME>0>_text"), or null when the text is not well-formed XML.
		/// </summary>
		public static XMLNode Parse(string content)
		{
			if (string.IsNullOrEmpty(content))
				return null;

			var doc = new XmlDocument();
			try
			{
				var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
				using (var reader = XmlReader.Create(new StringReader(content.TrimStart('\uFEFF')), settings))
				{
					doc.Load(reader);
				}
			}
			catch (XmlException e)
			{
				LogUtil.Error("XMLParser.Parse(): not well-formed XML: " + e.Message);
				return null;
			}
			return new XMLNode(doc);
		}
	}

	/// <summary>
	/// One element (or the document). Paths alternate tag names and indexes separated by '>', and may end
	/// with "_text" (the element's text), "_name" (its tag) or "@attr" (an attribute), e.g.
	/// "LEVEL_DETAILS>0>LEVEL_KEY>0>_text". A path ending with a tag name gives all children of that name.
	/// A missing node, index, text or attribute gives null.
	/// </summary>
	public class XMLNode
	{
		private readonly string m_name;
		private readonly string m_text;
		private Dictionary<string, string> m_attributes;
		private Dictionary<string, XMLNodeList> m_children;

		internal XMLNode(XmlNode source)
		{
			m_name = source.NodeType == XmlNodeType.Document ? null : source.Name;
			if (source.Attributes != null)
			{
				foreach (XmlAttribute attribute in source.Attributes)
				{
					if (m_attributes == null) m_attributes = new Dictionary<string, string>();
					m_attributes[attribute.Name] = attribute.Value;
				}
			}
			foreach (XmlNode child in source.ChildNodes)
			{
				switch (child.NodeType)
				{
					case XmlNodeType.Element:
						if (m_children == null) m_children = new Dictionary<string, XMLNodeList>();
						XMLNodeList list;
						if (!m_children.TryGetValue(child.Name, out list))
						{
							list = new XMLNodeList();
							m_children[child.Name] = list;
						}
						list.Add(new XMLNode(child));
						break;
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.SignificantWhitespace:
						m_text += child.Value;
						break;
				}
			}
		}

		public XMLNode GetNode(string path)
		{
			return Resolve(path) as XMLNode;
		}

		public XMLNodeList GetNodeList(string path)
		{
			return Resolve(path) as XMLNodeList;
		}

		public string GetValue(string path)
		{
			return Resolve(path) as string;
		}

		private object Resolve(string path)
		{
			if (path == null)
				return null;

			string[] parts = path.Split('>');
			XMLNode node = this;
			for (int i = 0; i < parts.Length; ++i)
			{
				string part = parts[i];
				if (part == "_text")
					return node.m_text;
				if (part == "_name")
					return node.m_name;
				if (part.StartsWith("@"))
				{
					string value;
					return node.m_attributes != null && node.m_attributes.TryGetValue(part.Substring(1), out value) ? value : null;
				}

				XMLNodeList list;
				if (node.m_children == null || !node.m_children.TryGetValue(part, out list))
					return null;
				if (i + 1 == parts.Length)
					return list;

				int index;
				if (!int.TryParse(parts[++i], out index) || index < 0 || index >= list.Count)
					return null;
				node = list[index];
			}
			return node;
		}
	}

	/// <summary>
	/// The children of one name, in document order.
	/// </summary>
	public class XMLNodeList : List<XMLNode>
	{
	}
}
