/*
 * Runs install (/i) and uninstall (/u) through Machine after Prepared puts a DLL, a config file
 * and a probe file in the working folder. It then reads applicationHost.config, the sites'
 * web.config files and Mono's registry store to check what was written. The checks cover one site
 * (/s) and all sites (/x), repeated installs, a missing ISAPI module, and partial uninstalls where
 * shared entries must stay while any site still uses them.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PellaLin.Tests
{
	public class InstallTests
	{
		/// <summary>
		/// Registry keys in the form Machine.RegistryValue splits: the hive first, then the key
		/// path.
		/// </summary>
		private const string EventLog = @"LocalMachine\SYSTEM\CurrentControlSet\Services\Eventlog\Application\ZalvetraFastCGI";
		private const string Settings = @"LocalMachine\SOFTWARE\Zalvetra Technologies\ZalvetraFastCGI";

		/// <summary>
		/// Each file holds its own name as text; because they sit in Windir, the working folder of
		/// each run, they are found by bare name.
		/// </summary>
		private static Machine Prepared()
		{
			Machine machine = new Machine();
			foreach (string file in new[] { "zalvetra_fcgi.dll", "zalvetra.cfg", "probe.php" }) {
				File.WriteAllText(Path.Combine(machine.Windir, file), file);
			}
			return machine;
		}

		/// <summary>
		/// The values of one attribute of the add elements at sectionPath under a level: the
		/// configuration, a location or a web.config.
		/// </summary>
		private static string[] Values(XElement level, string sectionPath, string attribute)
		{
			foreach (string name in sectionPath.Split('/')) {
				level = level?.Element(name);
			}
			return level == null ? new string[0] : level.Elements("add").Select(a => (string)a.Attribute(attribute)).ToArray();
		}

		private static XElement Location(XDocument appHost, string site)
		{
			// Single requires exactly one location per site, so a run that added a second one
			// would fail here.
			return appHost.Root.Elements("location").Single(l => (string)l.Attribute("path") == site);
		}

		private static XElement WebConfig(Machine machine, string folder)
		{
			return XDocument.Load(Path.Combine(machine.Windir, "inetpub", folder, "web.config")).Root;
		}

		private static string[] Restrictions(XDocument appHost)
		{
			return Values(appHost.Root, "system.webServer/security/isapiCgiRestriction", "path");
		}

		[Fact]
		public void InstallOnOneSiteReplacesItsPhpHandlersOnceEachRun()
		{
			using (Machine machine = Prepared()) {
				// The second run must leave exactly the state the first did, so repeated installs
				// add nothing twice.
				for (int run = 0; run < 2; run++) {
					Assert.Equal("ok\n", machine.Run("/i", "zalvetra_fcgi.dll", "/s", "Shop", "/e", ".php;.phtml", "/c", "zalvetra.cfg", "/y", "probe.php"));
					XDocument appHost = machine.AppHost();
					XElement shop = Location(appHost, "Shop");
					string[] handlers = Values(shop, "system.webServer/handlers", "name");
					// The two added handlers come first, in either order, ahead of the site's
					// existing Templates and StaticFile, which keep their order.
					Assert.Equal(new[] { "ZalvetraEnabler.php", "ZalvetraEnabler.phtml" }, handlers.Take(2).OrderBy(n => n));
					Assert.Equal(new[] { "Templates", "StaticFile" }, handlers.Skip(2));
					// Four scriptProcessor values pin the handler count; StaticFile has no such
					// attribute, so it reads as null.
					Assert.Equal(new[] { "zalvetra_fcgi.dll", "zalvetra_fcgi.dll", "C:\\php\\php-cgi.exe", null }, Values(shop, "system.webServer/handlers", "scriptProcessor"));
					Assert.Equal("*.html", Values(shop, "system.webServer/handlers", "path")[2]);
					Assert.Equal(new[] { "index.php", "index.phtml" }, Values(shop, "system.webServer/defaultDocument/files", "value").OrderBy(v => v));
					// Default documents go both into the site's location and into its home
					// folder's web.config.
					Assert.Equal(new[] { "index.php", "index.phtml" }, Values(WebConfig(machine, "shop"), "system.webServer/defaultDocument/files", "value").OrderBy(v => v));
					// One restriction after two runs, not one per run.
					Assert.Equal(new[] { "zalvetra_fcgi.dll" }, Restrictions(appHost));
					Assert.Equal("application/x-httpd-php", machine.RegistryValue(@"ClassesRoot\.php", "Content Type"));
					Assert.Equal("application/x-httpd-php", machine.RegistryValue(@"ClassesRoot\.phtml", "Content Type"));
					Assert.Equal("zalvetra_fcgi.dll", machine.RegistryValue(EventLog, "EventMessageFile"));
					Assert.Equal("zalvetra.cfg", machine.RegistryValue(Settings, "Config"));
					Assert.True(File.Exists(Path.Combine(machine.Windir, "inetpub", "shop", "probe.php")));
				}
			}
		}

		[Fact]
		public void InstallOnAllSitesWritesASharedHomeFolderOnce()
		{
			using (Machine machine = Prepared()) {
				Assert.Equal("ok\n", machine.Run("/i", "zalvetra_fcgi.dll", "/x"));
				XDocument appHost = machine.AppHost();
				foreach (string site in new[] { "Default Web Site", "Shop", "Staging" }) {
					Assert.Equal("ZalvetraEnabler.php", Values(Location(appHost, site), "system.webServer/handlers", "name")[0]);
					Assert.Equal(new[] { "index.php" }, Values(Location(appHost, site), "system.webServer/defaultDocument/files", "value"));
				}
				Assert.Equal(new[] { "index.php" }, Values(WebConfig(machine, "wwwroot"), "system.webServer/defaultDocument/files", "value"));
				Assert.Equal(new[] { "index.php" }, Values(WebConfig(machine, "shop"), "system.webServer/defaultDocument/files", "value"));
			}
		}

		[Fact]
		public void InstallRunsPkgmgrWhereIsapiIsMissing()
		{
			using (Machine machine = Prepared()) {
				XDocument appHost = machine.AppHost();
				// Removes IsapiModule from globalModules and saves the file back, so the run finds
				// ISAPI missing.
				appHost.Descendants("globalModules").Elements("add").Single(m => (string)m.Attribute("name") == "IsapiModule").Remove();
				appHost.Save(Path.Combine(machine.Windir, "System32", "inetsrv", "config", "applicationHost.config"));

				Assert.Equal("ok\n", machine.Run("/i", "zalvetra_fcgi.dll", "/s", "Shop"));
				// Errors holds stderr from the run and from the programs it starts, which is where
				// the feature name is expected.
				Assert.Contains("IIS-ISAPIExtensions", machine.Errors);
			}
		}

		[Fact]
		public void InstallAloneCommitsItsRestriction()
		{
			using (Machine machine = Prepared()) {
				Assert.Equal("ok\n", machine.Run("/i", "zalvetra_fcgi.dll"));
				Assert.Equal(new[] { "zalvetra_fcgi.dll" }, Restrictions(machine.AppHost()));
			}
		}

		[Fact]
		public void UninstallKeepsSharedEntriesWhileAnotherSiteUsesTheModule()
		{
			using (Machine machine = Prepared()) {
				string shopProbe = Path.Combine(machine.Windir, "inetpub", "shop", "probe.php");
				string rootProbe = Path.Combine(machine.Windir, "inetpub", "wwwroot", "probe.php");
				Assert.Equal("ok\n", machine.Run("/i", "zalvetra_fcgi.dll", "/x", "/c", "zalvetra.cfg", "/y", "probe.php"));

				// Uninstalling Shop alone must keep the root probe, the restriction and both
				// registry values while other sites still use the module.
				Assert.Equal("ok\n", machine.Run("/u", "/s", "Shop", "/y", "probe.php"));
				XDocument appHost = machine.AppHost();
				Assert.Equal(new[] { "Templates", "StaticFile" }, Values(Location(appHost, "Shop"), "system.webServer/handlers", "name"));
				Assert.Empty(Values(Location(appHost, "Shop"), "system.webServer/defaultDocument/files", "value"));
				Assert.Empty(Values(WebConfig(machine, "shop"), "system.webServer/defaultDocument/files", "value"));
				Assert.False(File.Exists(shopProbe));
				Assert.True(File.Exists(rootProbe));
				Assert.Equal(new[] { "zalvetra_fcgi.dll" }, Restrictions(appHost));
				Assert.Equal("zalvetra_fcgi.dll", machine.RegistryValue(EventLog, "EventMessageFile"));
				Assert.Equal("zalvetra.cfg", machine.RegistryValue(Settings, "Config"));

				Assert.Equal("ok\n", machine.Run("/u", "/x", "/y", "probe.php"));
				appHost = machine.AppHost();
				// The ?? "" covers add elements without a name attribute.
				Assert.DoesNotContain(appHost.Descendants("add"), a => ((string)a.Attribute("name") ?? "").StartsWith("ZalvetraEnabler"));
				Assert.Empty(Restrictions(appHost));
				Assert.Null(machine.RegistryValue(EventLog, "EventMessageFile"));
				Assert.Null(machine.RegistryValue(Settings, "Config"));
				Assert.Empty(Values(WebConfig(machine, "wwwroot"), "system.webServer/defaultDocument/files", "value"));
				Assert.False(File.Exists(rootProbe));
			}
		}
	}
}
