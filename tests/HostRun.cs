using System;
using System.Diagnostics;
using System.IO;

namespace RoundsBots.Tests
{
    /// <summary>
    /// Runs a scene through the built host as a child process, so each run starts with fresh
    /// static state and patches, and returns what it printed and its BepInEx root.
    /// </summary>
    internal static class HostRun
    {
        public static string Run(string scene, out string root)
        {
            root = Path.Combine(Path.GetTempPath(), "roundsbots-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string scenePath = Path.Combine(root, "test.scene");
            File.WriteAllText(scenePath, scene);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = root,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(scenePath);
            start.ArgumentList.Add("--root");
            start.ArgumentList.Add(root);
            using Process host = Process.Start(start);
            var error = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            if (host.ExitCode != 0)
                throw new InvalidOperationException($"host exited {host.ExitCode}: {error.Result}\n{output}");
            return output;
        }

        public static string Run(string scene) => Run(scene, out _);

        /// <summary>The example scene shipped beside the host.</summary>
        public static string Example => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example.scene"));
    }
}
