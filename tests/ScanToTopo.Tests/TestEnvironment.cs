using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanToTopo.Tests
{
    /// <summary>
    /// Points the user's application-data folder (licence, trial, language, colours, shared
    /// parameters) at a fresh temporary folder before any of the add-in's classes reads it.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string AppData = Init();

        private static string Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ScanToTopoTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Environment.SetEnvironmentVariable("APPDATA", dir);
            return dir;
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(AppData, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
