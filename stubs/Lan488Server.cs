// Stand-in for Keysight.Ccl.Api.UI.Scpi.IO.Lan488Server, the IO Libraries' control of the SICL LAN
// server: it starts a program named siclland found on PATH and asks running ones to close.
using System;
using System.Diagnostics;
using System.IO;

namespace Keysight.Ccl.Api.UI.Scpi.IO
{
    public static class Lan488Server
    {
        private const string SiclLanServerName = "siclland";

        public static void StartSiclLanServer()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string folder in path.Split(Path.PathSeparator))
            {
                foreach (string fileName in new[] { SiclLanServerName + ".exe", SiclLanServerName })
                {
                    string candidate = Path.Combine(folder, fileName);
                    if (File.Exists(candidate))
                    {
                        Process.Start(candidate);
                        return;
                    }
                }
            }
            Trace.WriteLine("Lan488Server: no " + SiclLanServerName + " found on PATH");
        }

        public static void StopSiclLanServer()
        {
            foreach (Process process in Process.GetProcessesByName(SiclLanServerName))
            {
                process.CloseMainWindow();
                process.Dispose();
            }
        }
    }
}
