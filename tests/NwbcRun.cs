using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace nwbc.Tests
{
    /// <summary>
    /// Runs nwbc.exe under Mono as it starts here, from a folder of its own that holds the program,
    /// its DllImport map, the Win32 stand-in, the stand-in core, a registry store and its temporary
    /// folder (where the trace file lies).
    /// </summary>
    class NwbcRun
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "nwbc.Tests." + Guid.NewGuid().ToString("N"));
        internal string[] Lines;
        internal int ExitCode;

        internal NwbcRun(bool withCore = true, bool withRegistry = true)
        {
            var output = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Registry);
            foreach (var name in new[] { "nwbc.exe", "nwbc.exe.config", "libwin32stub.so", "NwbcCore.exe" })
            {
                if (withCore || name != "NwbcCore.exe")
                {
                    File.Copy(Path.Combine(output, name), Path.Combine(Folder, name));
                }
            }
            foreach (var file in withRegistry ? Directory.GetFiles(Path.Combine(output, "registry"), "*", SearchOption.AllDirectories) : new string[0])
            {
                var copy = Registry + file.Substring(Path.Combine(output, "registry").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        internal string Registry
        {
            get { return Path.Combine(Folder, "registry"); }
        }

        internal string TracePath
        {
            get { return Path.Combine(Folder, "nwbc_trace.log"); }
        }

        internal NwbcRun Start()
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "nwbc.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["TMPDIR"] = Folder;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            using (var process = Process.Start(info))
            {
                Lines = process.StandardError.ReadToEnd().Split('\n');
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
            return this;
        }

        /// <summary>
        /// The index of the first line holding the text, or -1.
        /// </summary>
        internal int Line(string text)
        {
            return Array.FindIndex(Lines, line => line.Contains(text));
        }
    }
}
