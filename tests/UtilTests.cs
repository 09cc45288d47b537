/*
 * Tests the trace helpers and the registry queries in process, without running the starter.
 * TraceTests append to the real trace file in the temporary folder, which other runs may share, so
 * each test marks its entries with a GUID and searches for them. The EmergencyLog contents are
 * read through reflection. BasicSystemInformationTests point the registry at a fresh folder before
 * any access, write the keys they need, and compare product names after sorting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.trace;
using Microsoft.Win32;
using Xunit;

namespace nwbc.Tests
{
    public class TraceTests
    {
        /// <summary>
        /// Type.Name of a nested type leaves out the enclosing class, so entries traced under this
        /// ambit start with "TraceTestAmbit: ".
        /// </summary>
        class TraceTestAmbit : com.sap.nw.nwbc.util.trace.ambit.Ambit
        {
        }

        static string TraceFile
        {
            get { return File.ReadAllText(Path.Combine(Path.GetTempPath(), "nwbc_trace.log")); }
        }

        [Fact]
        public void Footprint_TracesItsStartAndElapsedTime()
        {
            // The GUID makes the name unique, so the search finds only this test's entries among
            // earlier ones.
            var name = "footprint " + Guid.NewGuid();
            using (new Footprint(name))
            {
                Thread.Sleep(50);
            }
            // The ".*" spans only the timestamp, so the "ended" entry must be the line right after
            // "started".
            var match = Regex.Match(TraceFile, Regex.Escape(name) + ": started\n.* " + Regex.Escape(name) + ": ended after (\\d+) ms\n");
            Assert.True(match.Success);
            // The stopwatch starts in the constructor, before the 50 ms sleep, so the time can't
            // be below 50. The 10000 ms cap allows for a slow machine.
            Assert.InRange(int.Parse(match.Groups[1].Value), 50, 10000);
        }

        [Fact]
        public void LogException_TracesTheExceptionAndRecordsItInTheEmergencyLog()
        {
            var text = "text " + Guid.NewGuid();
            try
            {
                throw new InvalidOperationException("broken");
            }
            catch (Exception e)
            {
                Log<TraceTestAmbit>.LogException(e, text);
            }
            // The "\n" assumes that Environment.NewLine is a line feed, as on Linux. The text ends
            // in the first stack frame, this very test method.
            var entry = "TraceTestAmbit: " + text + "\nSystem.InvalidOperationException: broken\n  at nwbc.Tests.TraceTests.LogException_";
            Assert.Contains(entry, TraceFile);
            // The last entry is taken because the list also holds every entry added earlier in the
            // process.
            var entries = (List<string>)typeof(EmergencyLog).GetField("_entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.StartsWith(text + "\nSystem.InvalidOperationException: broken\n  at nwbc.Tests.", entries.Last());
        }
    }

    public class BasicSystemInformationTests
    {
        const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";
        const string UserAgent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\User Agent\Post Platform";

        /// <summary>
        /// A static constructor runs before any member of the class is used, so the variable is set
        /// before any test here opens the registry. The GUID gives each test run an empty store of
        /// its own.
        /// </summary>
        static BasicSystemInformationTests()
        {
            // Mono keeps HKLM in the folder that this names; it is read on the first use of the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "nwbc.Tests.registry." + Guid.NewGuid().ToString("N")));
        }

        static void SetValue(string key, string name, string value)
        {
            using (var subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
            }
        }

        static IEnumerable<string> ProductNames(List<string[]> rows)
        {
            // Sorting by ordinal makes the result independent of the order in which keys or values
            // come back, for example ".NET4.0C" before ".NET4.0E".
            return rows.Select(row => row[(int)BasicSystemInformation.Columns.ProductName]).OrderBy(name => name, StringComparer.Ordinal);
        }

        [Fact]
        public void RegistryList_HasARowForEachInstallThatCarriesAVersion()
        {
            SetValue(Ndp + "v3.5", "Version", "3.5.30729.4926");
            SetValue(Ndp + @"v4\Client", "Version", "4.6.01590");
            SetValue(Ndp + @"v4\Full", "Version", "4.6.01590");
            // This key carries only a default value, with an empty name and no Version, so it adds
            // no row.
            SetValue(Ndp + "v4.0", "", "deprecated");
            // Client and Full each carry a Version, so 4.6.01590 appears twice.
            Assert.Equal(new[] { ".NET Framework 3.5.30729.4926", ".NET Framework 4.6.01590", ".NET Framework 4.6.01590" },
                         ProductNames(BasicSystemInformation.GetInstalledRuntimesFromRegistry()));
        }

        [Fact]
        public void UserAgentList_HasARowForEachNetToken()
        {
            SetValue(UserAgent, ".NET4.0E", "");
            // "SLCC2" holds no ".NET", so it is filtered out and only the two .NET tokens remain.
            SetValue(UserAgent, "SLCC2", "");
            SetValue(UserAgent, ".NET4.0C", "");
            Assert.Equal(new[] { ".NET4.0C", ".NET4.0E" }, ProductNames(BasicSystemInformation.GetInstalledRuntimesFromUserAgent()));
        }
    }
}
