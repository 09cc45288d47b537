/*
 * Runs the whole starter as a separate process through NwbcRun, then checks its stderr lines and
 * the trace file it left. The order of events is checked by comparing the indexes that Line
 * returns. Tests that only read a normal start share one run through Started. The other tests
 * build their own folder first: without the core, with an empty or minimal registry, or with the
 * trace path blocked.
 */
using System;
using System.IO;
using Xunit;

namespace nwbc.Tests
{
    public class StarterTests
    {
        const string Window = "window \"WpfSplashScreen\"";
        /// <summary>
        /// This is the exact line that App.NwbcMain prints when it receives the splash, so it shows
        /// both that the core ran and what type it was handed.
        /// </summary>
        const string Core = "NwbcCore: took the splash (com.sap.nw.nwbc.starter.implementation.Splash)";
        const string Failed = "Failed to execute SAP Business Client";

        /// <summary>
        /// Lazy runs the process on the first read of Value and then returns that same run to every
        /// test that shares it.
        /// </summary>
        static readonly Lazy<NwbcRun> Started = new Lazy<NwbcRun>(() => new NwbcRun().Start());

        /// <summary>
        /// Starts with a registry that holds only the given values under HKLM\SOFTWARE\Microsoft.
        /// </summary>
        static NwbcRun StartWithOnlyKey(string key, string values)
        {
            var run = new NwbcRun(withRegistry: false);
            // The registry store keeps each key as nested folders named in lower case, with the
            // key's values in a values.xml file inside.
            var folder = Path.Combine(run.Registry, "LocalMachine/software/microsoft", key);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + values + "</values>");
            return run.Start();
        }

        [Fact]
        public void Start_HandsTheSplashToTheCoreAndTracesTheStart()
        {
            var run = Started.Value;
            Assert.Equal(0, run.ExitCode);
            // Together the two comparisons require this order: the window is created, then the
            // core takes the splash, then the window is destroyed.
            Assert.True(run.Line(Window + " created") < run.Line(Core));
            Assert.True(run.Line(Core) < run.Line(Window + " destroyed"));
            Assert.Equal(-1, run.Line("message box"));
            var trace = File.ReadAllText(run.TracePath);
            // The dot does not match a line feed, so each ".*" covers only the timestamp of the
            // next entry. The four entries must therefore be consecutive, with the "SplashScreen
            // shown" scope nested inside "Starter".
            Assert.Matches("Starter: started\n.*SplashScreen shown: started\n.*SplashScreen shown: ended after \\d+ ms\n.*Starter: ended after \\d+ ms\n", trace);
        }

        [Fact]
        public void Splash_OpensCentredWithBothTextsAndCloses()
        {
            var run = Started.Value;
            var created = run.Line(Window + " created at 660,390, 600x300");
            var version = run.Line("text \"Version 1.0.0.0\" drawn in 126,178,500,250 with Arial 17 weight 400, colour 666666 on fafafa");
            var copyright = run.Line("text \"\u00A9 2006-" + DateTime.Now.Year + " SAP SE\" drawn in 126,200,500,275 with Arial 17 weight 400");
            Assert.True(created >= 0);
            Assert.True(run.Line("background of \"WpfSplashScreen\" painted with a DIB brush of 600x300, 32 bits") > created);
            Assert.True(version > created && copyright > version);
            Assert.True(run.Line(Window + " destroyed") > copyright);
        }

        [Fact]
        public void RuntimeCheck_WithoutTheRuntimeShowsTheFatalErrorThenTheEmergencyLog()
        {
            // With no registry, neither runtime lookup finds anything. The run must then show the
            // fatal error, after it the emergency log, and the core must never print.
            var run = new NwbcRun(withRegistry: false).Start();
            var fatal = run.Line("message box \"Fatal Error\": Microsoft .NET Framework 4.5 is not installed.");
            Assert.True(fatal >= 0);
            Assert.True(run.Line("message box \"Emergency Log\": " + Failed) > fatal);
            Assert.Equal(-1, run.Line("NwbcCore"));
        }

        [Fact]
        public void RuntimeCheck_PassesOnAUserAgentToken()
        {
            // Only the user-agent key exists here, with no NDP tree, so a ".NET" token alone must
            // be enough to pass the check.
            var run = StartWithOnlyKey("windows/currentversion/internet settings/5.0/user agent/post platform", "<value name=\".NET4.6\" type=\"string\"/>");
            Assert.True(run.Line(Core) >= 0);
            Assert.Equal(-1, run.Line("message box"));
        }

        [Fact]
        public void RuntimeCheck_PassesOnANewerRuntime()
        {
            // Only NDP\v4\Full exists here, carrying a 4.8 version, so the registry walk alone
            // must be enough to pass the check.
            var run = StartWithOnlyKey("net framework setup/ndp/v4/full", "<value name=\"Version\" type=\"string\">4.8.03761</value>");
            Assert.True(run.Line(Core) >= 0);
            Assert.Equal(-1, run.Line("message box"));
        }

        [Fact]
        public void MissingCore_IsTracedAndShownInTheEmergencyLog()
        {
            var run = new NwbcRun(withCore: false).Start();
            // The trace entry holds the ambit name, the text and then the exception's text on its
            // own lines, ending with the missing NwbcCore.exe path.
            Assert.Matches("Starter: " + Failed + "\nSystem.IO.FileNotFoundException: .*\nFile name: '.*/NwbcCore.exe'", File.ReadAllText(run.TracePath));
            // The expected text holds a backslash and an n, not a line break, because Line
            // searches within a single stderr line.
            Assert.True(run.Line("message box \"Emergency Log\": " + Failed + "\\nSystem.IO.FileNotFoundException") > run.Line(Window + " destroyed"));
            Assert.Equal(-1, run.Line("NwbcCore:"));
        }

        [Fact]
        public void UnwritableTrace_StillReachesTheEmergencyLog()
        {
            var run = new NwbcRun();
            // A directory at the trace path makes every append to it throw, yet the failure must
            // still reach the emergency log box.
            Directory.CreateDirectory(run.TracePath);
            run.Start();
            Assert.True(run.Line("message box \"Emergency Log\": " + Failed) >= 0);
        }
    }
}
