/*
 * Checks for, and installs, newer releases of the package named by PackageName by running the
 * external program named by ExeName. GetAvailableVersion runs a search and pulls every dotted
 * three-number version out of its output. NewVersionAvailable picks the highest of those above a
 * given version, and AskForInstallation shows a dialog and runs the install only when Update is
 * chosen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace GaltaLio
{
	public static class YakUtils
	{
		private const string PackageName = "botchaxrhino";

		static string ExeName { get { return "yak"; } }

		static string GetExePath()
		{
			var dir = Rhino.RhinoApp.GetExecutableDirectory();
			// Resolves to ../Resources/bin/ExeName relative to the Rhino executable directory.
			var path = Path.Combine(dir.FullName, "..", "Resources", "bin", ExeName);

			return path;
		}
		public static List<string> GetAvailableVersion()
		{
			string exePath = GetExePath();

			System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(exePath);

			info.Arguments = $"search {PackageName} -a";
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.CreateNoWindow = true;
			var process = Process.Start(info);

			var result = new List<string>();
			using (StreamReader reader = process.StandardOutput)
			{
				// Matches any three dotted numbers, so "1.2.3-beta" yields "1.2.3", and a version
				// printed twice appears twice in the list.
				Regex regex = new Regex(@"(\d+)\.(\d+)\.(\d+)");

				string stringResult = reader.ReadToEnd();
				// The output is read to its end before waiting, so a listing larger than the pipe buffer
				// cannot block the child.
				process.WaitForExit();
				MatchCollection matches = regex.Matches(stringResult);
				for (int i = 0; i < matches.Count; i++)
				{
					var match = matches[i];
					result.Add(match.Value);
				}
			}
			return result;
		}

		public static bool NewVersionAvailable(string version, out string newVersion)
		{
			var versions = GetAvailableVersion();
			newVersion = version;
			bool isNew = false;

			foreach (var v in versions)
			{
				// Keeps the highest version seen so far: starting from 1.2.0 with 1.1.9, 1.3.0 and
				// 1.2.5, it moves to 1.3.0 and stays there; an equal version never counts as new.
				int comp = CompareVersions(v, newVersion);
				if (comp > 0)
				{
					newVersion = v;
					isNew = true;
				}
			}
			return isNew;
		}

		private static int CompareVersions(string first, string second)
		{
			Version firstVersion, secondVersion;
			if (Version.TryParse(first, out firstVersion) && Version.TryParse(second, out secondVersion))
				return firstVersion.CompareTo(secondVersion);

			// If either string does not parse as a Version, a case-insensitive string comparison
			// decides instead.
			return string.Compare(first, second, true);
		}

		private static void UpdateVersion(string newVersion)
		{
			string exePath = GetExePath();

			ProcessStartInfo info = new ProcessStartInfo(exePath);
			info.Arguments = $"install {PackageName} {newVersion}";
			var process = Process.Start(info);

			// Blocks the caller until the install process exits.
			process.WaitForExit();
		}

		public static UpdateOption AskForInstallation(string newVersion)
		{
			var result = Callavo.UX.YakUpdateDialog.Ask(newVersion);

			// Only Update installs; SkipVersion and NeverAsk are returned for the caller to act
			// on.
			if (result == UpdateOption.Update)
			{

				UpdateVersion(newVersion);
			}

			return result;
		}

		public enum UpdateOption
		{
			Update = 0,
			SkipVersion = 1,
			NeverAsk = 2
		}
	}
}
