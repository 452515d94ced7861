using System;
using System.IO;
using Microsoft.Win32;

namespace HearthLayer.Setup
{
   /// <summary>Finds the install folder from the uninstall entry's InstallLocation, the per-user key's InstallLocation, or the folder its QuietUninstallString points at.</summary>
	internal static class InstallLocation
	{
		private const string ProductName = "HearthLayer";
		internal const string UninstallName = "Uninstall HearthLayer.exe";

		/// <summary>The installed copy's folder, or null when there is none.</summary>
		public static string? Find()
		{
			// Only per-user uninstall entries are searched, and the first matching entry with an
			// existing folder wins.
			using var uninstall = Registry.CurrentUser.OpenSubKey(
				@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
			if (uninstall == null)
				return null;

			foreach (string subkey in uninstall.GetSubKeyNames())
			{
			   using var entry = uninstall.OpenSubKey(subkey);
				// Matches "HearthLayer" exactly or followed by a space, so "HearthLayer Beta"
				// counts but "HearthLayerX" does not.
				if ((entry?.GetValue("DisplayName") as string) is not { } name
				|| (name != ProductName && !name.StartsWith(ProductName + " ")))
					continue;

			   if (Existing(entry.GetValue("InstallLocation") as string) is { } direct)
					return direct;

			   // The per-user key has the same name as the uninstall subkey.
			   using (var user = Registry.CurrentUser.OpenSubKey(@"Software\" + subkey))
				if (Existing(user?.GetValue("InstallLocation") as string) is { } fromUserKey)
						return fromUserKey;

			   if (entry.GetValue("QuietUninstallString") is not string quiet)
			     continue;
			   if (ExePath(quiet) is not { } exe)
			       continue;
			   if (Existing(Path.GetDirectoryName(exe)) is { } fromUninstaller)
			       return fromUninstaller;
		    }

		    return null;
		}

		/// <summary>The install folder derived from Setup's own path: the parent of the resources folder it lives in, when the uninstaller sits there.</summary>
		public static string? FromOwnLocation(string selfPath)
		{
			// Example: ...\App\resources\Setup.exe gives ...\App, but only when "Uninstall
			// HearthLayer.exe" sits in that folder.
			var resources = Path.GetDirectoryName(selfPath);
			if (resources == null ||
			    !string.Equals(Path.GetFileName(resources), "resources", StringComparison.OrdinalIgnoreCase))
				return null;

			var dir = Path.GetDirectoryName(resources);
			if (dir == null || !File.Exists(Path.Combine(dir, UninstallName)))
				return null;
			return dir;
		}
        private static string? Existing(string? dir)
            => !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)
                ? dir.TrimEnd('\\')
                : null;

        /// <summary>The executable a QuietUninstallString runs, handling both quoted and bare paths.</summary>
        private static string? ExePath(string command)
        {
            command = command.Trim();
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                // An empty ("") or unterminated quoted path yields null.
                return end > 1 ? command.Substring(1, end - 1) : null;
            }

            int exeAt = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exeAt > 0 ? command.Substring(0, exeAt + 4) : null;
        }
   }
}
