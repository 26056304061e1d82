using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Priridex.Tests
{
    /// <summary>
    /// Runs a built program of this repository under Mono, as its users start it: stubs/bin first on
    /// PATH and MONO_IOMAP=all.
    /// </summary>
    static class Run
    {
        public static readonly string Root = FindRoot();
        public static readonly string BinFolder = Path.Combine(Root, "bin");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Priridex.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>A new empty folder, or one holding a copy of the built programs.</summary>
        public static string NewFolder(bool withPrograms = false)
        {
            string dir = Path.Combine(Path.GetTempPath(), "priridex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (withPrograms)
                foreach (string file in Directory.GetFiles(BinFolder))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        /// <summary>The text of a file that another process is about to write, read once it is there.</summary>
        public static string ReadFile(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++)
                System.Threading.Thread.Sleep(100);
            System.Threading.Thread.Sleep(100);
            return File.ReadAllText(path).Trim();
        }

        public static string Script(string dir, string name, string body)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Starts the program and returns its console output once it exits, once a line holding
        /// until appears or done() holds (then the process is ended), or after timeoutSeconds.
        /// </summary>
        public static string Program(string exe, string arguments, string until = null, int timeoutSeconds = 120, string stubsLog = null, Func<bool> done = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (stubsLog != null)
                info.EnvironmentVariables["STUBS_LOG"] = stubsLog;
            var output = new StringBuilder();
            using (Process process = Process.Start(info))
            {
                var seen = new System.Threading.ManualResetEventSlim();
                process.OutputDataReceived += (s, e) =>
                {
                    lock (output) output.AppendLine(e.Data);
                    if (e.Data == null || (until != null && e.Data.Contains(until))) seen.Set();
                };
                process.BeginOutputReadLine();
                DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
                while (!seen.Wait(200) && DateTime.Now < end && (done == null || !done()))
                {
                }
                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                    // It has already exited
                }
                process.WaitForExit(10000);
            }
            lock (output) return output.ToString();
        }
    }
}
