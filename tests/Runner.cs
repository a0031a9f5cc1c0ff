/*
 * Starts a built program's dll through dotnet with a given working folder and arguments, capturing
 * its standard output. When a server address is given, it sets POCKET_SERVER and puts the stubs
 * folder first on PATH. Run waits for the process to exit and returns everything it printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PelleTo.Tests
{
    /// <summary>
    /// Runs a built program of this output folder as a separate process, the way a user does.
    /// </summary>
    static class Runner
    {
        public static readonly string Stubs = FindStubs();

        public static ProcessStartInfo Info(string dll, string workingDir, string server, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // The child process inherits the test process's environment, so the variable is
            // removed first; otherwise a run with a null server could still pick up an inherited
            // address.
            info.Environment.Remove("POCKET_SERVER");
            if (server != null)
            {
                info.Environment["POCKET_SERVER"] = server;
                info.Environment["PATH"] = Stubs + Path.PathSeparator + info.Environment["PATH"];
            }
            return info;
        }

        public static string Run(string workingDir, string server, params string[] args)
        {
            using (Process p = Process.Start(Info("PelleTo.dll", workingDir, server, args)))
            {
                // Standard output is read to its end before waiting. A child that fills the
                // redirected pipe would otherwise block forever while the test waits for it to
                // exit.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        static string FindStubs()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the build output folder towards the root until a folder containing
            // "stubs" is found.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
