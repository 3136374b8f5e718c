/*
 * Runs the built zesetup through Machine on a fresh copy of the prepared Windows folder tree for
 * each test, and checks what it prints and, for the virtual directory commands, what
 * applicationHost.config holds afterwards. A failing argument set must leave the configuration and
 * the registry folder untouched.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PellaLin.Tests
{
	public class CommandTests
	{
		/// <summary>
		/// Single throws where no site or more than one site carries that name, so a duplicated or
		/// vanished site fails the test here.
		/// </summary>
		private static XElement Site(XDocument appHost, string name)
		{
			return appHost.Descendants("site").Single(s => (string)s.Attribute("name") == name);
		}

		[Fact]
		public void ListPrintsEverySite()
		{
			using (Machine machine = new Machine()) {
				Assert.Equal("Default Web Site,Shop,Staging\n", machine.Run("/l"));
			}
		}

		[Fact]
		public void PathPrintsTheSiteHomeFolder()
		{
			using (Machine machine = new Machine()) {
				Assert.Equal(Path.Combine(machine.Windir, "inetpub/shop") + "\n", machine.Run("/p", "Shop"));
			}
		}

		[Fact]
		public void BindPrintsOnlyHttpBindings()
		{
			using (Machine machine = new Machine()) {
				Assert.Equal("*:80:\n", machine.Run("/b", "Default Web Site"));
			}
		}

		[Fact]
		public void AnonymousUserIsTheServersOrFailWhereDisabled()
		{
			using (Machine machine = new Machine()) {
				Assert.Equal("IUSR\n", machine.Run("/a"));
				Assert.Equal("fail\n", machine.Run("/a", "Staging"));
			}
		}

		[Fact]
		public void VirtualDirectoryIsMadeUpdatedAndRemoved()
		{
			using (Machine machine = new Machine()) {
				Directory.CreateDirectory(Path.Combine(machine.Windir, "media"));
				Directory.CreateDirectory(Path.Combine(machine.Windir, "media2"));
				// Reloads applicationHost.config on every call, so each check sees what the
				// previous run saved.
				XElement[] Media() => Site(machine.AppHost(), "Shop").Descendants("virtualDirectory").Where(v => (string)v.Attribute("path") == "/media").ToArray();

				Assert.Equal("ok\n", machine.Run("/m", "media", "media", "/s", "Shop"));
				// The physical path is stored as given, relative to Windir, which is the working
				// folder of the run, and not as a full path.
				Assert.Equal("media", (string)Media().Single().Attribute("physicalPath"));
				Assert.Equal("ok\n", machine.Run("/m", "media", "media2", "/s", "Shop"));
				// Single shows that a second /m with the same name changes the existing entry in
				// place rather than adding another.
				Assert.Equal("media2", (string)Media().Single().Attribute("physicalPath"));
				Assert.Equal("ok\n", machine.Run("/r", "media", "/s", "Shop"));
				Assert.Empty(Media());
				Assert.Equal("/", (string)Site(machine.AppHost(), "Shop").Descendants("virtualDirectory").Single().Attribute("path"));
			}
		}

		[Theory]
		[InlineData("ERROR: Directory 'missing' does not exist!", "/m", "media", "missing", "/s", "Shop")]
		[InlineData("ERROR: Virtual server 'Nope' does not exist!", "/i", "zalvetra_fcgi.dll", "/s", "Nope")]
		[InlineData("ERROR: File 'missing.dll' does not exist!", "/i", "missing.dll", "/s", "Shop")]
		[InlineData("ERROR: Configuration file 'missing.cfg' does not exist!", "/i", "zalvetra_fcgi.dll", "/c", "missing.cfg")]
		[InlineData("ERROR: Wrong Arguments!", "/i", "zalvetra_fcgi.dll", "/s", "")]
		[InlineData("ERROR: Wrong Arguments!", "/m", "inetpub", "inetpub")]
		[InlineData("ERROR: Wrong Arguments!", "/l", "/p", "Shop")]
		[InlineData("ERROR: Wrong Arguments!", "/q")]
		public void ArgumentErrorsChangeNothing(string error, params string[] args)
		{
			using (Machine machine = new Machine()) {
				// With the DLL present, rows that name it get past the file check and fail only on
				// their intended argument.
				File.WriteAllText(Path.Combine(machine.Windir, "zalvetra_fcgi.dll"), "");
				string before = machine.AppHost().ToString();
				string output = machine.Run(args);
				Assert.StartsWith(error + "\n", output);
				Assert.DoesNotContain("ok", output);
				// The configuration text must match exactly, and the absent registry folder, where
				// Machine points MONO_REGISTRY_PATH, shows that nothing was written to the
				// registry.
				Assert.Equal(before, machine.AppHost().ToString());
				Assert.False(Directory.Exists(Path.Combine(machine.Windir, "registry")));
			}
		}

		[Fact]
		public void HelpPrintsTheUsage()
		{
			using (Machine machine = new Machine()) {
				string output = machine.Run("/?");
				Assert.StartsWith("USAGE: zesetup /l [/v]\n", output);
				Assert.Contains("    /r - remove virtual directory\n", output);
			}
		}
	}
}
