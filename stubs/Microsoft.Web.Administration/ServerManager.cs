// A stand-in for IIS's Microsoft.Web.Administration: the server, its sites and their virtual
// directories, kept in %windir%\System32\inetsrv\config\applicationHost.config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// Caches one Configuration per full path, so repeated lookups in one ServerManager share a
	/// document, and CommitChanges saves only the files that a setter or collection call marked
	/// changed.
	/// </summary>
	public class ServerManager
	{
		private readonly Dictionary<string, Configuration> files = new Dictionary<string, Configuration>();

		private Configuration Open(string fileName)
		{
			fileName = System.IO.Path.GetFullPath(fileName);
			if (!files.ContainsKey(fileName)) {
				files[fileName] = new Configuration(fileName);
			}
			return files[fileName];
		}

		public Configuration GetApplicationHostConfiguration()
		{
			return Open(System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "inetsrv", "config", "applicationHost.config"));
		}

		/// <summary>
		/// The web.config in the site's home folder, empty where the file doesn't exist yet.
		/// </summary>
		public Configuration GetWebConfiguration(string siteName)
		{
			foreach (Application app in Sites[siteName].Applications) {
				foreach (VirtualDirectory vdir in app.VirtualDirectories) {
					if (vdir.Path == "/") {
						return Open(System.IO.Path.Combine(Environment.ExpandEnvironmentVariables(vdir.PhysicalPath), "web.config"));
					}
				}
			}
			throw new System.IO.DirectoryNotFoundException("Site '" + siteName + "' has no home folder");
		}

		public SiteCollection Sites {
			get { return new SiteCollection(GetApplicationHostConfiguration().GetSection("system.applicationHost/sites")); }
		}

		public void CommitChanges()
		{
			foreach (Configuration file in files.Values) {
				if (file.Changed) {
					file.Save();
				}
			}
		}
	}

	public class SiteCollection
	{
		private readonly ConfigurationSection sites;

		internal SiteCollection(ConfigurationSection sites)
		{
			this.sites = sites;
		}

		public Site this[string name] {
			get {
				foreach (XmlElement element in Configuration.Children(sites.Element, "site")) {
					if (element.GetAttribute("name") == name) {
						return new Site(sites.Owner, element);
					}
				}
				return null;
			}
		}
	}

	public class Site : ConfigurationElement
	{
		internal Site(Configuration owner, XmlElement element) : base(owner, element)
		{
		}

		public IEnumerable Applications {
			get {
				foreach (XmlElement element in Configuration.Children(Element, "application")) {
					yield return new Application(Owner, element);
				}
			}
		}

		public IEnumerable Bindings {
			get {
				foreach (XmlElement element in Configuration.Children(GetChildElement("bindings").Element, "binding")) {
					yield return new Binding(Owner, element);
				}
			}
		}
	}

	public class Application : ConfigurationElement
	{
		internal Application(Configuration owner, XmlElement element) : base(owner, element)
		{
		}

		public VirtualDirectoryCollection VirtualDirectories {
			get { return new VirtualDirectoryCollection(Owner, Element); }
		}
	}

	public class VirtualDirectoryCollection : ConfigurationElementCollection
	{
		internal VirtualDirectoryCollection(Configuration owner, XmlElement element) : base(owner, element)
		{
		}

		public VirtualDirectory CreateElement()
		{
			return new VirtualDirectory(Owner, Owner.Document.CreateElement("virtualDirectory"));
		}

		internal override ConfigurationElement Wrap(XmlElement element)
		{
			return new VirtualDirectory(Owner, element);
		}
	}

	public class VirtualDirectory : ConfigurationElement
	{
		internal VirtualDirectory(Configuration owner, XmlElement element) : base(owner, element)
		{
		}

		public string Path {
			get { return Element.GetAttribute("path"); }
			set { SetAttributeValue("path", value); }
		}

		public string PhysicalPath {
			get { return Element.GetAttribute("physicalPath"); }
			set { SetAttributeValue("physicalPath", value); }
		}
	}

	public class Binding : ConfigurationElement
	{
		internal Binding(Configuration owner, XmlElement element) : base(owner, element)
		{
		}

		public string Protocol {
			get { return Element.GetAttribute("protocol"); }
		}

		public string BindingInformation {
			get { return Element.GetAttribute("bindingInformation"); }
		}
	}
}
