// A stand-in for IIS's Microsoft.Web.Administration: the members zesetup calls, reading and
// writing IIS's XML configuration files (applicationHost.config, a site's web.config) itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// Keeps each file as one XmlDocument, with a bare configuration root where the file is
	/// missing; unlike the real library, it reads no schema, so no section, element or attribute
	/// name and no value is checked.
	/// </summary>
	public class Configuration
	{
		internal readonly XmlDocument Document = new XmlDocument();
		internal readonly string FileName;
		internal bool Changed = false;

		internal Configuration(string fileName)
		{
			FileName = fileName;
			if (File.Exists(fileName)) {
				Document.Load(fileName);
			} else {
				Document.AppendChild(Document.CreateElement("configuration"));
			}
		}

		public ConfigurationSection GetSection(string sectionPath)
		{
			return GetSection(sectionPath, null);
		}

		/// <summary>
		/// The element at sectionPath under configuration, or under its location of that path.
		/// Missing elements are made. Levels hold only their own entries: nothing is inherited.
		/// </summary>
		public ConfigurationSection GetSection(string sectionPath, string locationPath)
		{
			XmlElement element = Document.DocumentElement;
			if (!string.IsNullOrEmpty(locationPath)) {
				element = Child(element, "location", locationPath);
			}
			foreach (string name in sectionPath.Split('/')) {
				element = Child(element, name, null);
			}
			return new ConfigurationSection(this, element);
		}

		internal static List<XmlElement> Children(XmlElement parent, string name)
		{
			List<XmlElement> children = new List<XmlElement>();
			foreach (XmlNode node in parent.ChildNodes) {
				XmlElement child = node as XmlElement;
				if (child != null && (name == null || child.Name == name)) {
					children.Add(child);
				}
			}
			return children;
		}

		internal static XmlElement Child(XmlElement parent, string name, string path)
		{
			foreach (XmlElement child in Children(parent, name)) {
				if (path == null || child.GetAttribute("path") == path) {
					return child;
				}
			}
			XmlElement made = parent.OwnerDocument.CreateElement(name);
			if (path != null) {
				made.SetAttribute("path", path);
			}
			parent.AppendChild(made);
			return made;
		}

		internal void Save()
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "    ";
			using (XmlWriter writer = XmlWriter.Create(FileName, settings)) {
				Document.Save(writer);
			}
			Changed = false;
		}
	}

	public class ConfigurationElement
	{
		internal readonly Configuration Owner;
		internal readonly XmlElement Element;

		internal ConfigurationElement(Configuration owner, XmlElement element)
		{
			Owner = owner;
			Element = element;
		}

		public string ElementTagName {
			get { return Element.Name; }
		}

		/// <summary>
		/// The attribute's text, "true" and "false" as a bool, null when it is missing.
		/// </summary>
		public object GetAttributeValue(string attributeName)
		{
			XmlAttribute attribute = Element.GetAttributeNode(attributeName);
			if (attribute == null) {
				return null;
			}
			// Types come from the text alone, "true" and "false" as bool and all else as string,
			// where the real library types each value by its schema and gives the schema default
			// for an unset attribute.
			if (attribute.Value == "true" || attribute.Value == "false") {
				return attribute.Value == "true";
			}
			return attribute.Value;
		}

		public void SetAttributeValue(string attributeName, object value)
		{
			Element.SetAttribute(attributeName, Convert.ToString(value));
			Owner.Changed = true;
		}

		public ConfigurationElement GetChildElement(string elementName)
		{
			return new ConfigurationElement(Owner, Configuration.Child(Element, elementName, null));
		}

		public ConfigurationElementCollection GetCollection()
		{
			return new ConfigurationElementCollection(Owner, Element);
		}
	}

	public class ConfigurationSection : ConfigurationElement
	{
		internal ConfigurationSection(Configuration owner, XmlElement element) : base(owner, element)
		{
		}
	}

	/// <summary>
	/// An element's child elements in document order, whatever their tag.
	/// </summary>
	public class ConfigurationElementCollection : ConfigurationElement, IEnumerable
	{
		internal ConfigurationElementCollection(Configuration owner, XmlElement element) : base(owner, element)
		{
		}

		public ConfigurationElement CreateElement(string elementTagName)
		{
			return new ConfigurationElement(Owner, Owner.Document.CreateElement(elementTagName));
		}

		public void Add(ConfigurationElement element)
		{
			Element.AppendChild(element.Element);
			Owner.Changed = true;
		}

		public void AddAt(int index, ConfigurationElement element)
		{
			List<XmlElement> children = Configuration.Children(Element, null);
			Element.InsertBefore(element.Element, index < children.Count ? children[index] : null);
			Owner.Changed = true;
		}

		public void Remove(ConfigurationElement element)
		{
			Element.RemoveChild(element.Element);
			Owner.Changed = true;
		}

		internal virtual ConfigurationElement Wrap(XmlElement element)
		{
			return new ConfigurationElement(Owner, element);
		}

		public IEnumerator GetEnumerator()
		{
			foreach (XmlElement child in Configuration.Children(Element, null)) {
				yield return Wrap(child);
			}
		}
	}
}
