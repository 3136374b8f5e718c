using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PellaLin.Tests
{
	/// <summary>
	/// A fresh copy of stubs/windows that windir and MONO_REGISTRY_PATH point at, and the built
	/// zesetup.exe run on it with mono, from that folder, as a user runs it.
	/// </summary>
	public sealed class Machine : IDisposable
	{
		public readonly string Windir = Path.Combine(Path.GetTempPath(), "zesetup-" + Guid.NewGuid().ToString("N"));
		/// <summary>What the last run, and the programs it started, wrote to stderr.</summary>
		public string Errors;

		public Machine()
		{
			Copy(Setting("windows"), Windir);
		}

		private static string Setting(string key)
		{
			return typeof(Machine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
		}

		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from)) {
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			}
			foreach (string dir in Directory.GetDirectories(from)) {
				Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
			}
		}

		public string Run(params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = Windir, RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add(Setting("zesetup"));
			foreach (string arg in args) {
				start.ArgumentList.Add(arg);
			}
			start.Environment["windir"] = Windir;
			start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Windir, "registry");
			using (Process process = Process.Start(start)) {
				Task<string> errors = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Errors = errors.Result;
				return output;
			}
		}

		public XDocument AppHost()
		{
			return XDocument.Load(Path.Combine(Windir, "System32", "inetsrv", "config", "applicationHost.config"));
		}

		/// <summary>
		/// A value in Mono's registry store, by a key such as "LocalMachine\SOFTWARE\X"; null where it is missing.
		/// </summary>
		public string RegistryValue(string key, string name)
		{
			string[] parts = key.Split('\\');
			string file = Path.Combine(parts.Skip(1).Select(p => p.ToLowerInvariant()).Prepend(parts[0]).Prepend(Path.Combine(Windir, "registry")).Append("values.xml").ToArray());
			if (!File.Exists(file)) {
				return null;
			}
			return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
		}

		public void Dispose()
		{
			Directory.Delete(Windir, true);
		}
	}
}
