// Stand-in for the app's NSIS installer that Setup embeds as payload.exe: the real one, with the
// app inside, is not in this repository. It does for real what Setup relies on, chosen by the
// name it runs under: the installer (any other name), "Uninstall HearthLayer.exe" and the app
// "HearthLayer.exe", which are copies of this same program.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace HearthLayer.Payload
{
    internal static class Program
    {
        private const string EntryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HearthLayer";
        private const string AppExe = "HearthLayer.exe";
        private const string UninstallName = "Uninstall HearthLayer.exe";

        private static int Main(string[] args)
        {
            string self = typeof(Program).Assembly.Location;
            switch (Path.GetFileName(self))
            {
                case AppExe:
                    // The app only leaves a trace beside itself that it was started.
                    File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "launches.log"),
                        DateTime.Now.ToString("O") + Environment.NewLine);
                    return 0;
                case UninstallName:
                    return Uninstall(self, args);
                default:
                    return Install(self);
            }
        }

        /// <summary>Installs into the folder the existing uninstall entry names, else the default one; a folder that can't be made fails with 1.</summary>
        private static int Install(string self)
        {
            string dir;
            using (var entry = Registry.CurrentUser.OpenSubKey(EntryKey))
                dir = entry?.GetValue("InstallLocation") as string
                      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "Programs", "hearthlayer");
            try
            {
                Directory.CreateDirectory(dir);
                File.Copy(self, Path.Combine(dir, AppExe), true);
                File.Copy(self, Path.Combine(dir, UninstallName), true);
            }
            catch (IOException) { return 1; }
            catch (UnauthorizedAccessException) { return 1; }

            using (var entry = Registry.CurrentUser.CreateSubKey(EntryKey))
            {
                entry.SetValue("DisplayName", "HearthLayer");
                entry.SetValue("InstallLocation", dir);
                entry.SetValue("QuietUninstallString", "\"" + Path.Combine(dir, UninstallName) + "\" /S");
            }
            return 0;
        }

        /// <summary>Removes the installed files but itself, and the uninstall entry. NSIS's _?= names the folder and takes the rest of the line, spaces included.</summary>
        private static int Uninstall(string self, string[] args)
        {
            int at = Array.FindIndex(args, a => a.StartsWith("_?="));
            string dir = at >= 0 ? string.Join(" ", args.Skip(at)).Substring(3) : Path.GetDirectoryName(self);

            foreach (var sub in Directory.GetDirectories(dir))
                Directory.Delete(sub, true);
            foreach (var file in Directory.GetFiles(dir).Where(f => Path.GetFileName(f) != UninstallName))
                File.Delete(file);
            Registry.CurrentUser.DeleteSubKey(EntryKey, false);
            return 0;
        }
    }
}
