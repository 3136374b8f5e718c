/*
 * Command-line setup tool for IIS that maps PHP-style extensions to an ISAPI DLL, removes that
 * mapping again, answers queries about sites, and adds or removes virtual directories. Main parses
 * switches into static fields and a command code, checks files and the site name, then runs one
 * action. Actions edit the configuration held by the shared ServerManager and set modified, and
 * Main commits once at the end. Per-site steps read webServer as their location, so the all-sites
 * loops reassign it before each call. Registry edits are written directly and are not part of that
 * commit.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace PellaLin
{
	class PellaLin
	{
		/// <summary>
		/// Set by every step that edits the IIS configuration; Main commits only when this is true
		/// and the action returned without an exception.
		/// </summary>
		private static bool modified = false;
		private static bool debug_mode = false;
		/// <summary>
		/// Created once in Init; all configuration reads and edits and the final CommitChanges go
		/// through this instance, so the edits are saved together.
		/// </summary>
		private static ServerManager serverManager;
		private static Microsoft.Web.Administration.Configuration config;
		/// <summary>
		/// Path of the ISAPI DLL from /i or /u; it is written as each handler's scriptProcessor, as
		/// the restriction path and as the event log message file.
		/// </summary>
		private static string enablerDll = null;
		private static string enablerCfg = null;
		/// <summary>
		/// Site name used as the location path for site-level sections; null means the server-level
		/// section. The /x loops overwrite it with each site name in turn.
		/// </summary>
		private static string webServer = null;
		/// <summary>
		/// File from /y, copied into each configured site's home directory on install and deleted
		/// from it on uninstall, under its own file name.
		/// </summary>
		private static string webFile = null;
		/// <summary>
		/// Semicolon-separated list, replaced by /e; items are trimmed and empty ones skipped
		/// wherever it is split, e.g. ".php; ;.php5" yields ".php" and ".php5".
		/// </summary>
		private static string enablerExts = ".php";
		private static bool allWebServers = false;
		/// <summary>
		/// Home directories whose web.config has already been handled in an /x run, so a second
		/// site sharing the directory skips its web.config and the file isn't edited twice. Only
		/// keys are used; values are null.
		/// </summary>
		private static Hashtable pathHash = null;

		private static void trace(string str)
		{
			if (debug_mode) {
				Console.WriteLine(str);
			}
		}

		/// <summary>
		/// Must run before any step that touches config or serverManager; Main calls it only after
		/// the argument checks pass.
		/// </summary>
		private static void Init()
		{
			trace("ZalvetraEnabler Setup Initialization...");
			serverManager = new ServerManager();
			config = serverManager.GetApplicationHostConfiguration();
		}

		/// <summary>
		/// Only a globalModules add entry named IsapiModule with exactly this image string counts;
		/// the comparisons are case-sensitive, so a differently written image path is treated as
		/// missing and leads to InstallISAPI.
		/// </summary>
		private static bool CheckForISAPI()
		{
			trace("Check for ISAPI extension support...");
			ConfigurationSection globalModulesSection = config.GetSection("system.webServer/globalModules");
			ConfigurationElementCollection globalModulesCollection = globalModulesSection.GetCollection();
			foreach (ConfigurationElement element in globalModulesCollection) {
				if(element.ElementTagName == "add") {
					if (element.GetAttributeValue("name").ToString().CompareTo("IsapiModule") == 0 &&
						element.GetAttributeValue("image").ToString().CompareTo("%windir%\\System32\\inetsrv\\isapi.dll") == 0) {
						trace("ISAPI extension support enabled");
						return true;
					}
				}
			}
			trace("ISAPI extension support disabled");
			return false;
		}

		private static void InstallISAPI()
		{
			trace("Install ISAPI extension support...");
			// Runs the Windows package manager to turn on the IIS ISAPI Extensions feature and
			// blocks until it exits.
			Process proc = Process.Start(Environment.GetEnvironmentVariable("windir")+"\\System32\\pkgmgr", "/iu:IIS-ISAPIExtensions");
			proc.WaitForExit();
			proc.Dispose();
		}

		private static bool CheckForZalvetraEnabler()
		{
			// Always false here, so Install always runs its full set of steps.
			return false;
		}

		/// <summary>
		/// A handler path is a comma list. When every item ends with the extension the whole
		/// handler is deleted; otherwise only the matching items are dropped and the rest are kept.
		/// </summary>
		private static void RemoveAllPhpHandlers(string php_exts) {
			trace("Remove PHP handlers...");
			bool restart;
			ConfigurationSection handlersSection = config.GetSection("system.webServer/handlers", webServer);
			ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();
			foreach (string ext_tmp in php_exts.Split(';')) {
				string ext = ext_tmp.Trim();
				if (ext == "") {
					continue;
				}
				// Removing an element ends the foreach, so the scan restarts from the top until a
				// full pass removes nothing; trimming a path doesn't restart it.
				do {
					restart = false;
					foreach (ConfigurationElement element in handlersCollection) {
						if (element.ElementTagName == "add") {
							int all = 0, match = 0;
							foreach (string path_item in element.GetAttributeValue("path").ToString().Split(',')) {
								all ++;
								// This is a suffix test, so for ".php" the item "*.php" matches
								// and "*.php3" does not.
								if (path_item.Trim().EndsWith(ext)) {
									match ++;
								}
							}
							if (match > 0) {
								if (match == all) {
									handlersCollection.Remove(element);
									trace("  handler removed.");
									modified = true;
									restart = true;
									break;
								} else {
									string path_list = "";
									// all now counts the items to keep and drops as each is
									// appended, so no comma follows the last. Example:
									// "*.php,*.php3" with ".php" gives all=2 and match=1. all
									// becomes 1, "*.php3" is appended and --all reaches 0, so the
									// new path is "*.php3". Kept items are appended untrimmed.
									all -= match;
									foreach (string path_item in element.GetAttributeValue("path").ToString().Split(',')) {
										if (!path_item.Trim().EndsWith(ext)) {
											path_list += path_item;
											if ((--all) > 0) {
												path_list += ",";
											}
										}
									}
									element.SetAttributeValue("path", path_list);
									trace("  extension removed Extensions");
									modified = true;
								}
							}
						}
					}
				} while (restart);
			}
		}

		private static void RemoveAllPhpRestrictions()
		{
			// Delegates to RemoveZalvetraEnablerRestriction, so only the entry with that
			// description goes and other ISAPI/CGI restrictions stay.
			RemoveZalvetraEnablerRestriction();
		}

		private static void RemoveZalvetraEnablerHandler()
		{
			trace("Remove ZalvetraEnabler handler ...");
			ConfigurationSection handlersSection = config.GetSection("system.webServer/handlers", webServer);
			ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();
			foreach (ConfigurationElement element in handlersCollection) {
				if(element.ElementTagName == "add") {
					try {
						// The match is on the name prefix, so every per-extension handler made by
						// InstallZalvetraEnabler ("ZalvetraEnabler.php" and others) is removed.
						if (element.GetAttributeValue("name").ToString().StartsWith("ZalvetraEnabler") == true) {
							handlersCollection.Remove(element);
							trace("  handler removed.");
							modified = true;
							// Removing an element ends this enumeration, so the method calls
							// itself to rescan the collection for further ZalvetraEnabler handlers,
							// once for each handler removed.
							RemoveZalvetraEnablerHandler();
							break;
						}
					} catch {
						trace("unexpected exception");
					}
				}
			}
		}

		/// <summary>
		/// Removes the default document "index" + each extension from the site or server-level
		/// section and, unless skipped, from the site's web.config; at most the first match is
		/// removed per extension and location.
		/// </summary>
		private static void RemovePhpIndex(string exts, string path)
		{
			ConfigurationSection defaultDocumentSection;
			ConfigurationElementCollection defaultDocumentCollection;
			bool skipWebConfig;

			// web.config is skipped at server level (webServer null) and, in an /x run, when the
			// home directory is unknown or already in pathHash. With /s, path is null but
			// allWebServers is false, so web.config is still edited.
			if (webServer != null) {
				skipWebConfig = false;
				if (allWebServers && (path == null || (pathHash != null && pathHash.Contains(path)))) {
					skipWebConfig = true;
				}
			} else {
				skipWebConfig = true;
			}
			foreach (string ext_tmp in exts.Split(';')) {
				string ext = ext_tmp.Trim();
				if (ext == "") {
					continue;
				}

				trace("Remove support for 'index"+ext+"' ...");
				// The section is fetched again for each extension, and a removal breaks the loop
				// because the collection changed during enumeration.
				defaultDocumentSection = config.GetSection("system.webServer/defaultDocument", webServer);
				defaultDocumentCollection = defaultDocumentSection.GetChildElement("files").GetCollection();
				foreach (ConfigurationElement element in defaultDocumentCollection) {
					if(element.ElementTagName == "add") {
						try {
							if (element.GetAttributeValue("value").ToString().CompareTo("index"+ext) == 0) { 
								defaultDocumentCollection.Remove(element);
								trace("  'index"+ext+"' removed");
								modified = true;
								break;
							}
						} catch {
							trace("unexpected exception");
						}
					}
				}

				if (!skipWebConfig) {
					trace("Remove support for 'index"+ext+"' from web.config...");
					// GetWebConfiguration(webServer) reads the site root's web.config, which sits
					// in the home directory that pathHash tracks.
					Microsoft.Web.Administration.Configuration serverConfig = serverManager.GetWebConfiguration(webServer);
					defaultDocumentSection = serverConfig.GetSection("system.webServer/defaultDocument");
					defaultDocumentCollection = defaultDocumentSection.GetChildElement("files").GetCollection();
					foreach (ConfigurationElement element in defaultDocumentCollection) {
						if(element.ElementTagName == "add") {
							try {
								if (element.GetAttributeValue("value").ToString().CompareTo("index"+ext) == 0) { 
									defaultDocumentCollection.Remove(element);
									trace("  'index"+ext+"' removed");
									modified = true;
									break;
								}
							} catch {
								trace("unexpected exception");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes only the first restriction whose description exactly matches the one
		/// InstallZalvetraEnablerRestriction writes.
		/// </summary>
		private static void RemoveZalvetraEnablerRestriction()
		{
			trace("Remove ZalvetraEnabler restriction...");
			ConfigurationSection restrictionsSection = config.GetSection("system.webServer/security/isapiCgiRestriction");
			ConfigurationElementCollection restrictionsCollection = restrictionsSection.GetCollection();
			foreach (ConfigurationElement element in restrictionsCollection) {
				if(element.ElementTagName == "add") {
					try {
						if (element.GetAttributeValue("description").ToString().CompareTo("ZalvetraEnabler") == 0) {
							restrictionsCollection.Remove(element);
							trace("  restiction removed.");
							modified = true;
							break;
						}
					} catch {
						trace("unexpected exception");
					}
				}
			}
		}

		/// <summary>
		/// Adds an allowed restriction for enablerDll without checking for an existing one; Install
		/// removes the previous entry first, so a rerun keeps a single entry.
		/// </summary>
		private static void InstallZalvetraEnablerRestriction()
		{
			trace("Add ZalvetraEnabler restriction...");
			ConfigurationSection restrictionsSection = config.GetSection("system.webServer/security/isapiCgiRestriction");
			ConfigurationElementCollection restrictionsCollection = restrictionsSection.GetCollection();
			ConfigurationElement element = restrictionsCollection.CreateElement("add");
			element.SetAttributeValue("path", enablerDll);
			element.SetAttributeValue("allowed", "true");
			element.SetAttributeValue("description", "ZalvetraEnabler");
			restrictionsCollection.Add(element);
			modified = true;
		}

		/// <summary>
		/// Adds one handler per extension and the index documents. In /x runs it first decides
		/// whether this site's web.config is edited and then records the home directory in
		/// pathHash.
		/// </summary>
		private static void InstallZalvetraEnabler(string path)
		{
			trace("Configure ZalvetraEnabler...");
			ConfigurationSection handlersSection = config.GetSection("system.webServer/handlers", webServer);
			ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();
			foreach (string ext_tmp in enablerExts.Split(';')) {
				string ext = ext_tmp.Trim();
				if (ext == "") {
					continue;
				}
				trace("Add ZalvetraEnabler handler for '"+ext+"'...");

				ConfigurationElement element;

				element = handlersCollection.CreateElement("add");
				element.SetAttributeValue("name", "ZalvetraEnabler"+ext);
				element.SetAttributeValue("path", "*"+ext);
				element.SetAttributeValue("verb", "*");
				element.SetAttributeValue("modules", "IsapiModule");
				element.SetAttributeValue("scriptProcessor", enablerDll);
				element.SetAttributeValue("resourceType", "File");
				// AddAt(0) puts the handler ahead of other mappings for the same path, since IIS
				// uses the first handler whose path and verb match.
				handlersCollection.AddAt(0, element);
			}

			bool skipWebConfig;
			if (webServer != null) {
				skipWebConfig = false;
				// The decision comes before the path is recorded. The first site with a given
				// directory edits its web.config and adds the path, and later sites find it and
				// skip. Add never meets a duplicate because it runs only when Contains was false.
				if (allWebServers) {
					if (path == null || (pathHash != null && pathHash.Contains(path))) {
						skipWebConfig = true;
					}
					if (!skipWebConfig) {
						if (pathHash == null) {
							pathHash = new Hashtable();
						}
						pathHash.Add(path, null);
					}
				}
			} else {
				skipWebConfig = true;
			}

			foreach (string ext_tmp in enablerExts.Split(';')) {
				string ext = ext_tmp.Trim();
				if (ext == "") {
					continue;
				}
				trace("Add support for 'index"+ext+"'...");
				ConfigurationSection defaultDocumentSection = config.GetSection("system.webServer/defaultDocument", webServer);
				ConfigurationElementCollection defaultDocumentCollection = defaultDocumentSection.GetChildElement("files").GetCollection();
				// Added without checking for an existing entry; Install calls RemovePhpIndex
				// beforehand for the same extensions and location.
				ConfigurationElement element = defaultDocumentCollection.CreateElement("add");
				element.SetAttributeValue("value", "index"+ext);
				defaultDocumentCollection.Add(element);

				if (!skipWebConfig) {
					trace("Add support for 'index"+ext+"' to web.config...");
					Microsoft.Web.Administration.Configuration serverConfig = serverManager.GetWebConfiguration(webServer);
					defaultDocumentSection = serverConfig.GetSection("system.webServer/defaultDocument");
					defaultDocumentCollection = defaultDocumentSection.GetChildElement("files").GetCollection();
					element = defaultDocumentCollection.CreateElement("add");
					element.SetAttributeValue("value", "index"+ext);
					defaultDocumentCollection.Add(element);
				}
			}

			modified = true;
		}

		/// <summary>
		/// Writes both directions of the MIME mapping under HKEY_CLASSES_ROOT: the content type key
		/// gets Extension = ext, and the extension key gets Content Type = mime_type. Missing keys
		/// are created.
		/// </summary>
		private static void RegisterMimeType(string ext, string mime_type)
		{
			RegistryKey reg = Registry.ClassesRoot;
			RegistryKey subKey;

			trace("Register mimt-typpe '"+mime_type+"' extension '"+ext+"'");
			subKey = reg.OpenSubKey("Mime\\Database\\Content Type\\"+mime_type, true);
			if (subKey == null) {
				subKey = reg.CreateSubKey("Mime\\Database\\Content Type\\"+mime_type);
			}
			subKey.SetValue("Extension", ext, RegistryValueKind.String);
			subKey = reg.OpenSubKey(ext, true);
			if (subKey == null) {
				subKey = reg.CreateSubKey(ext);
			}
			subKey.SetValue("Content Type", mime_type, RegistryValueKind.String);
			reg.Flush();
		}

		private static void UpdateRegistry()
		{
			// Every extension maps to the same content type, so its Extension value is overwritten
			// each time and keeps the last one; for ".php;.php5" it holds ".php5".
			foreach (string ext_tmp in enablerExts.Split(';')) {
				string ext = ext_tmp.Trim();
				if (ext == "") {
					continue;
				}
				RegisterMimeType(ext, "application/x-httpd-php");
			}

			if (enablerDll != null) {
				RegistryKey reg = Registry.LocalMachine;
				RegistryKey subKey;
				trace("Register EventLog source");
				subKey = reg.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\Application\\ZalvetraFastCGI", true);
				if (subKey == null) {
					subKey = reg.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\Application\\ZalvetraFastCGI");
				}
				// ExpandString lets the stored DLL path contain environment variables.
				subKey.SetValue("EventMessageFile", enablerDll, RegistryValueKind.ExpandString);
				subKey.SetValue("TypeSupported", (int)7, RegistryValueKind.DWord);
				reg.Flush();
			}

			// Only runs with /c; Main has already checked that the file exists.
			if (enablerCfg != null) {
				RegistryKey reg = Registry.LocalMachine;
				RegistryKey subKey;

				trace("Register ZalvetraEnabler configuration file");
				subKey = reg.OpenSubKey("SOFTWARE\\Zalvetra Technologies\\ZalvetraFastCGI", true);
				if (subKey == null) {
					subKey = reg.CreateSubKey("SOFTWARE\\Zalvetra Technologies\\ZalvetraFastCGI");
				}
				subKey.SetValue("Config", enablerCfg, RegistryValueKind.String);
				// The key is opened read-only just to detect the 32-bit registry view; the same
				// Config value is then written under Wow6432Node for 32-bit processes.
				subKey = reg.OpenSubKey("SOFTWARE\\Wow6432Node", false);
				if (subKey != null) { // we're running on 64-bit Windows
					trace("Register ZalvetraEnabler configuration file for 32-bit apps");
					subKey = reg.OpenSubKey("SOFTWARE\\Wow6432Node\\Zalvetra Technologies\\ZalvetraFastCGI", true);
					if (subKey == null) {
						subKey = reg.CreateSubKey("SOFTWARE\\Wow6432Node\\Zalvetra Technologies\\ZalvetraFastCGI");
					}
					subKey.SetValue("Config", enablerCfg, RegistryValueKind.String);
				}
				reg.Flush();
			}
		}

		/// <summary>
		/// Deletes the keys written by UpdateRegistry; the false argument means a missing key is
		/// ignored instead of throwing. MIME entries under HKEY_CLASSES_ROOT are left in place.
		/// </summary>
		private static void ClearRegistry()
		{
			RegistryKey reg = Registry.LocalMachine;
			trace("Unregister EventLog source");
			reg.DeleteSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\Application\\ZalvetraFastCGI", false);

			trace("Unregister ZalvetraEnabler configuration file");
			reg.DeleteSubKey("SOFTWARE\\Zalvetra Technologies\\ZalvetraFastCGI", false);
			reg.DeleteSubKey("SOFTWARE\\Wow6432Node\\Zalvetra Technologies\\ZalvetraFastCGI", false);
			reg.Flush();
		}

		/// <summary>
		/// Runs server-wide steps first: the ISAPI feature, registry, restriction and cleanup of
		/// earlier mappings at the current level. It then configures one site (/s) or every site
		/// (/x); with neither, no handler is added.
		/// </summary>
		private static void Install()
		{
			trace("Install ZalvetraEnabler...");


			if (!CheckForISAPI()) {
				InstallISAPI();
			}

			if (!CheckForZalvetraEnabler()) {
				UpdateRegistry();
				// Old restriction, handlers and index entries are removed before new ones are
				// added, so a second install doesn't duplicate the entries removed here.
				RemoveAllPhpRestrictions();
				InstallZalvetraEnablerRestriction();
				RemoveZalvetraEnablerHandler();
				RemoveAllPhpHandlers(enablerExts);
				RemovePhpIndex(enablerExts, null);
				if (webServer != null) {
					InstallZalvetraEnabler(null);
					if (webFile != null) {
						// GetPath returns null when the site has no root virtual directory;
						// Path.Combine then throws, and Main prints fail without committing.
						string path = GetPath(webServer);
						File.Copy(webFile, System.IO.Path.Combine(path, System.IO.Path.GetFileName(webFile)), true);
					}
				} else if (allWebServers) {
					ConfigurationSection serversSection = config.GetSection("system.applicationHost/sites");
					ConfigurationElementCollection serversCollection = serversSection.GetCollection();
					foreach (ConfigurationElement element in serversCollection) {
						if(element.ElementTagName == "site") {
							// Per-site methods read webServer, so it is set before they run;
							// afterwards it keeps the last site's name.
							webServer = element.GetAttributeValue("name").ToString();
							string path = GetPath(webServer);

							trace("Configure \"" + webServer + "\"...");
							RemoveZalvetraEnablerHandler();
							RemoveAllPhpHandlers(enablerExts);
							RemovePhpIndex(enablerExts, path);
							InstallZalvetraEnabler(path);
							if (webFile != null) {
								File.Copy(webFile, System.IO.Path.Combine(path, System.IO.Path.GetFileName(webFile)), true);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true at the first site whose handlers hold an entry named with the enabler
		/// prefix; a site or entry that throws while being read is traced and counted as not using
		/// it.
		/// </summary>
		private static bool IsZalvetraEnablerUsed()
		{
			ConfigurationSection serversSection = config.GetSection("system.applicationHost/sites");
			ConfigurationElementCollection serversCollection = serversSection.GetCollection();
			foreach (ConfigurationElement site in serversCollection) {
				if(site.ElementTagName == "site") {
					try {
						ConfigurationSection handlersSection = config.GetSection("system.webServer/handlers", site.GetAttributeValue("name").ToString());
						ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();
						foreach (ConfigurationElement element in handlersCollection) {
							if (element.ElementTagName == "add") {
								try {
									if (element.GetAttributeValue("name").ToString().StartsWith("ZalvetraEnabler")) {
										trace("Zalvetra Enabler is still used by "+site.GetAttributeValue("name"));
										return true;
									}
								} catch {
									trace("unexpected exception");
								}
							}
						}
					} catch {
						trace("unexpected exception");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sites are cleaned first. The shared ISAPI restriction and the registry entries are
		/// removed only when no site still has an ZalvetraEnabler handler.
		/// </summary>
		private static void UnInstall()
		{
			trace("UnInstall ZalvetraEnabler...");
			// Here webServer is the /s site or null (/x or neither), so this cleans that site's
			// location and web.config, or only the server-level section.
			RemovePhpIndex(enablerExts, null);
			if (webServer != null) {
				RemoveZalvetraEnablerHandler();
				if (webFile != null) {
					string path = GetPath(webServer);
					File.Delete(System.IO.Path.Combine(path, System.IO.Path.GetFileName(webFile)));
				}
			} else if (allWebServers) {
				ConfigurationSection serversSection = config.GetSection("system.applicationHost/sites");
				ConfigurationElementCollection serversCollection = serversSection.GetCollection();
				foreach (ConfigurationElement element in serversCollection) {
					if(element.ElementTagName == "site") {
						webServer = element.GetAttributeValue("name").ToString();
						string path = GetPath(webServer);

						trace("Configure \"" + webServer + "\"...");
						RemovePhpIndex(enablerExts, path);
						RemoveZalvetraEnablerHandler();
						if (webFile != null) {
							File.Delete(System.IO.Path.Combine(path, System.IO.Path.GetFileName(webFile)));
						}
						// The path is recorded after the site is cleaned, so a later site with the
						// same home directory skips its web.config in RemovePhpIndex.
						if (path != null) {
							if (pathHash == null) {
								pathHash = new Hashtable();
								pathHash.Add(path, null);
							} else {
								if (!pathHash.Contains(path)) {
									pathHash.Add(path, null);
								}
							}
						}
					}
				}
			}

			if (!IsZalvetraEnablerUsed()) {
				RemoveZalvetraEnablerRestriction();
				ClearRegistry();
			}
		}

		/// <summary>
		/// Case-sensitive exact match on site names; Main uses it to reject an unknown /s, /p, /b
		/// or /a name before any action runs.
		/// </summary>
		private static bool CheckVirtualServer(string name)
		{
			ConfigurationSection serversSection = config.GetSection("system.applicationHost/sites");
			ConfigurationElementCollection serversCollection = serversSection.GetCollection();
			foreach (ConfigurationElement element in serversCollection) {
				if(element.ElementTagName == "site") {
					try {
						if (element.GetAttributeValue("name").ToString().CompareTo(name) == 0) { 
							return true;
						}
					} catch {
						trace("unexpected exception");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Prints all site names joined by commas on one line, or an empty line when there are
		/// none.
		/// </summary>
		private static void List()
		{
			ConfigurationSection serversSection = config.GetSection("system.applicationHost/sites");
			ConfigurationElementCollection serversCollection = serversSection.GetCollection();
			String res = "";
			foreach (ConfigurationElement element in serversCollection) {
				if (element.ElementTagName == "site") {
					if (res == "") res = element.GetAttributeValue("name").ToString();
					else res += ","+ element.GetAttributeValue("name");
				}
			}
			try {
				Console.WriteLine(res);
			} catch {
				trace("unexpected exception");
			}
		}

		/// <summary>
		/// Takes the physical path of the first "/" virtual directory across the site's
		/// applications and expands environment variables, e.g. "%SystemDrive%\inetpub\wwwroot"
		/// becomes "C:\inetpub\wwwroot" when SystemDrive is C:. Returns null if there is none.
		/// </summary>
		private static String GetPath(string webServer)
		{
			Site server = serverManager.Sites[webServer];
			foreach (Application app in server.Applications) {
				foreach (VirtualDirectory vdir in app.VirtualDirectories) {
					if (vdir.Path == "/") {
						return Environment.ExpandEnvironmentVariables(vdir.PhysicalPath);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Prints nothing when the site has no root virtual directory.
		/// </summary>
		private static void Path()
		{
			string path = GetPath(webServer);
			if (path != null) {
				Console.WriteLine(path);
			}
		}

		/// <summary>
		/// Prints each http binding's BindingInformation, one per line; other protocols such as
		/// https are left out.
		/// </summary>
		private static void Bind()
		{
			Site server = serverManager.Sites[webServer];
			foreach (Binding binding in server.Bindings) {
				if (binding.Protocol == "http") {
					Console.WriteLine(binding.BindingInformation);
				}
			}
		}

		/// <summary>
		/// With /a and no site name, webServer is null and the server-level section is read. It
		/// prints the anonymous user when anonymous authentication is enabled, else fail; a missing
		/// or non-bool attribute also ends in fail.
		/// </summary>
		private static void User()
		{
			ConfigurationSection section = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", webServer);
			try {
				if ((bool)section.GetAttributeValue("enabled"))
				{
					Console.WriteLine(section.GetAttributeValue("userName"));
					return;
				}
			} catch {
				trace("unexpected exception");
			}
			Console.WriteLine ("fail");
		}

		/// <summary>
		/// Only the first application is examined: a matching virtual directory there gets the new
		/// physical path, otherwise one is created there. dir already has its slash from Main, e.g.
		/// "/m docs" gives "/docs". A site with no applications changes nothing yet reports ok.
		/// </summary>
		private static void MkDir(string dir, string path)
		{
			trace("Making virtual directory '"+dir+"' -> '"+path+"'");
			Site server = serverManager.Sites[webServer];
			foreach (Application app in server.Applications) {
				foreach (VirtualDirectory vdir in app.VirtualDirectories) {
					if (vdir.Path == dir) {
						vdir.PhysicalPath = path;
						trace("  updated");
						modified = true;
						return;
					}
				}
				VirtualDirectory newDir = app.VirtualDirectories.CreateElement();
				newDir.Path = dir;
				newDir.PhysicalPath = path;
				app.VirtualDirectories.Add(newDir);
				trace("  created");
				modified = true;
				return;
			}
		}

		/// <summary>
		/// Removes the first virtual directory in any application whose path equals dir; if none
		/// matches, modified stays false and Main prints ok without committing.
		/// </summary>
		private static void RmDir(string dir)
		{
			trace("Removing virtual directory '"+dir+"'");
			Site server = serverManager.Sites[webServer];
			foreach (Application app in server.Applications) {
				foreach (VirtualDirectory vdir in app.VirtualDirectories) {
					if (vdir.Path == dir) {
						app.VirtualDirectories.Remove(vdir);
						trace("  removed");
						modified = true;
						return;
					}
				}
			}
		}

		private static void Help() 
		{
			Console.WriteLine("USAGE: zesetup /l [/v]");
			Console.WriteLine("       zesetup /p <virtual-server>");
			Console.WriteLine("       zesetup /b <virtual-server>");
			Console.WriteLine("       zesetup /a [<virtual-server>]");
			Console.WriteLine("       zesetup /i <zalvetra_fcgi.dll> [/s <virtual-server> | /x] [/e <ext-list>] [/c <cfg-file>] [/y <file>] [/v]");
			Console.WriteLine("       zesetup /u [<zalvetra_fcgi.dll>] [/s <virtual-server> | /x] [/e <ext-list>] [/y <file>] [/v]");
			Console.WriteLine("       zesetup /m <vitual-dir> <dir-path> /s <virtual-server>] [/v]");
			Console.WriteLine("       zesetup /r <vitual-dir> /s <virtual-server>] [/v]");
			Console.WriteLine();
			Console.WriteLine("    /l - list virtual servers");
			Console.WriteLine("    /p - print virtual-server's home directory");
			Console.WriteLine("    /b - list virtual servers bindings");
			Console.WriteLine("    /a - print virtual-server's anonimous user name");
			Console.WriteLine("    /i - install ZalvetraEnabler");
			Console.WriteLine("    /u - uninstall ZalvetraEnabler");
			Console.WriteLine("    /m - make virtual directory");
			Console.WriteLine("    /r - remove virtual directory");
			Console.WriteLine("    /s - use specified virtual-server");
			Console.WriteLine("    /x - install/uninstall for all virtual-servers");
			Console.WriteLine("    /y - add/remove file to/from virtual-servers");
			Console.WriteLine("    /e - use specified extensions-list");
			Console.WriteLine("    /c - use specified configuration file");
			Console.WriteLine("    /v - verbose");
			Console.WriteLine();
		}

		private static void ArgError() {
			Console.WriteLine("ERROR: Wrong Arguments!");
			Console.WriteLine();
			Help();
		}

		/// <summary>
		/// Command codes are 1 list, 2 install, 3 uninstall, 4 make dir, 5 remove dir, 6 path, 7
		/// bindings and 8 anonymous user.
		/// </summary>
		static void Main(String[] args)
		{
			int cmd = 0;
			string arg1 = null;
			string arg2 = null;
			string ext = null;
			string result = null;

			// The checks below read args[i+1][0], so an empty argument is an argument error here.
			if (Array.IndexOf(args, "") >= 0) {
				ArgError();
				return;
			}
			for (int i = 0; i < args.Length; i++) {
				string arg = args[i];

				// Only two-character switches starting with / or - are accepted; any other
				// argument, including a value in the wrong place, is an error.
				if (arg.Length == 2 && (arg[0] == '/' || arg[0] == '-')) {
					switch (arg[1]) {
						case 'l': case 'L':
							if (cmd != 0) {
								ArgError();
								return;
							}
							cmd = 1;
							break;
						case 'p': case 'P':
							// The value is required and may not itself start with / or -.
							if (cmd != 0 || i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							cmd = 6;
							i++;
							webServer = args[i];
							break;
						case 'b': case 'B':
							if (cmd != 0 || i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							cmd = 7;
							i++;
							webServer = args[i];
							break;
						case 'a': case 'A':
							if (cmd != 0) {
								ArgError();
								return;
							}
							if (i+1 < args.Length && args[i+1][0] != '/' && args[i+1][0] != '-') {
								i++;
								webServer = args[i];
							}
							cmd = 8;
							break;
						case 'i': case 'I':
							if (cmd != 0 || i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							i++;
							enablerDll = args[i];
							cmd = 2;
							break;
						case 'm': case 'M':
							if (cmd != 0 || i+2 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-' || args[i+2][0] == '/' || args[i+2][0] == '-') {
								ArgError();
								return;
							}
							cmd = 4;
							arg1 = "/" + args[i+1];
							arg2 = args[i+2];
							i += 2;
							break;
						case 'r': case 'R':
							if (cmd != 0 || i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							cmd = 5;
							i++;
							arg1 = "/" + args[i];
							break;
						case 's': case 'S':
							// /s is rejected when a site is already set by /p, /b, /a or an
							// earlier /s, or after /x. Example: "/p Site /s Other" sets webServer
							// to Site, then /s finds it non-null and fails.
							if (webServer != null || allWebServers ||
					i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							i++;
							webServer = args[i];
							break;
						case 'e': case 'E':
							// ext records whether /e was given, because enablerExts already holds
							// the default and can't show a repeat.
							if (ext != null ||
					i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							i++;
							ext = enablerExts = args[i];
							break;
						case 'c': case 'C':
							if (enablerCfg != null ||
					i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							i++;
							enablerCfg = args[i];
							break;
						case 'u': case 'U':
							if (cmd != 0) {
								ArgError();
								return;
							}
							cmd = 3;
							// The DLL is optional here; UnInstall doesn't read enablerDll.
							if (i+1 < args.Length && args[i+1][0] != '/' && args[i+1][0] != '-') {
								i++;
								enablerDll = args[i];
							}
							break;
						case 'x': case 'X':
							if (webServer != null || allWebServers) {
								ArgError();
								return;
							}
							allWebServers = true;
							break;
						case 'y': case 'Y':
							if (webFile != null ||
					i+1 >= args.Length || args[i+1][0] == '/' || args[i+1][0] == '-') {
								ArgError();
								return;
							}
							i++;
							webFile = args[i];
							break;
						case 'v': case 'V':
							debug_mode = true;
							break;
						case '?': case 'h' : case 'H':
							Help();
							return;
						default:
							ArgError();
							return;
					}
				} else {
					ArgError();
					return;
				}
			}

			// This runs before Init, so a bad command line never touches IIS; make and remove dir
			// also need /s.
			switch (cmd) {
				case 0:
					ArgError();
					return;
				case 4:
				case 5:
					if(webServer == null) {
						ArgError();
						return;
					}
					break;
			}

			Init();
	
			if (cmd == 2) {
				// Only install checks its DLL and configuration file, and only make dir checks its
				// directory.
				if (File.Exists(enablerDll)) {
					trace("Using '"+enablerDll+"' module");
				} else {
					Console.WriteLine("ERROR: File '"+enablerDll+"' does not exist!");
					Console.WriteLine();
					return;
				}
				if (enablerCfg != null) {
					if (File.Exists(enablerCfg)) {
						trace("Using '"+enablerCfg+"' cinfig file");
					} else {
						Console.WriteLine("ERROR: Configuration file '"+enablerCfg+"' does not exist!");
						Console.WriteLine();
						return;
					}
				}
			} else if (cmd == 4) {
				if (!Directory.Exists(arg2)) {
					Console.WriteLine("ERROR: Directory '"+arg2+"' does not exist!");
					Console.WriteLine();
					return;
				}
			}
			// Any command that names a site stops here if that site doesn't exist, so later
			// Sites[webServer] lookups find it.
			if (webServer != null) {
				if (CheckVirtualServer(webServer)) {
					trace("Using '"+webServer+"' virtual server");
				} else {
					Console.WriteLine("ERROR: Virtual server '"+webServer+"' does not exist!");
					Console.WriteLine();
					return;
				}
			}

			switch (cmd) {
				case 1:
					List();
					break;
				case 6:
					Path();
					break;
				case 7:
					Bind();
					break;
				case 8:
					User();
					break;
				case 2:
					try {
						Install();
						result = "ok";
					} catch {
						result = "fail";
					}
					break;
				case 3:
					try {
						UnInstall();
						result = "ok";
					} catch {
						result = "fail";
					}
					break;
				case 4:
					try {
						MkDir(arg1, arg2);
						result = "ok";
					} catch {
						result = "fail";
					}
					break;
				case 5:
					try {
						RmDir(arg1);
						result = "ok";
					} catch {
						result = "fail";
					}
					break;
			}
			// Commits only after a successful action, so an exception partway through leaves the
			// stored IIS configuration unchanged; registry writes, copied files and the feature
			// install are not undone.
			if (modified && result == "ok") {
				try {
					serverManager.CommitChanges();
				} catch  {
					result = "fail";
				}
				modified = false;
			}

			// Query commands leave result null and print only their own output.
			if (result != null) {
				Console.WriteLine(result);
			}
		}
	}
}
