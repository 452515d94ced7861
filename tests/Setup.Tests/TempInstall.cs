using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Installs, uninstalls and registry entries share HKCU and folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HearthLayer.Setup.Tests
{
    /// <summary>An uninstall entry naming a fresh folder under %TEMP%, where the stand-in payload then installs; both go on Dispose.</summary>
    internal sealed class TempInstall : IDisposable
    {
        public const string EntryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HearthLayer";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "HearthLayerTest-" + Guid.NewGuid().ToString("N"));

        public TempInstall()
        {
            Directory.CreateDirectory(Dir);
            using var entry = Registry.CurrentUser.CreateSubKey(EntryKey);
            entry.SetValue("DisplayName", "HearthLayer");
            entry.SetValue("InstallLocation", Dir);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKey(EntryKey, false);
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
        }
    }

    /// <summary>Records each report at once, unlike Progress&lt;T&gt;.</summary>
    internal sealed class Reports<T> : List<T>, IProgress<T>
    {
        public void Report(T value) { lock (this) Add(value); }
    }
}
