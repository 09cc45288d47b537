using System;
using System.Diagnostics;
using System.IO;

namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// Base of the trace areas. An ambit's type name groups the trace entries written under it.
    /// </summary>
    abstract class Ambit
    {
    }
}

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// The trace file in the temporary folder. An error writing it is thrown to the caller.
    /// </summary>
    static class TraceFile
    {
        internal static string Path
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nwbc_trace.log"); }
        }

        internal static void Write(string name, string text)
        {
            File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + name + ": " + text + Environment.NewLine);
        }
    }

    /// <summary>
    /// A timed scope: one entry when it starts, one with the elapsed milliseconds when disposed.
    /// </summary>
    class Footprint : IDisposable
    {
        readonly string _name;
        readonly Stopwatch _watch = Stopwatch.StartNew();

        public Footprint(string name)
        {
            _name = name;
            TraceFile.Write(_name, "started");
        }

        public void Dispose()
        {
            TraceFile.Write(_name, "ended after " + _watch.ElapsedMilliseconds + " ms");
        }
    }

    class Footprint<T> : Footprint where T : ambit.Ambit
    {
        public Footprint() : base(typeof(T).Name)
        {
        }
    }

    static class Log<T> where T : ambit.Ambit
    {
        /// <summary>
        /// Writes the text and the exception to the trace file, then records them in the emergency
        /// log, so its window shows the failure too.
        /// </summary>
        internal static void LogException(Exception e, string text)
        {
            TraceFile.Write(typeof(T).Name, text + Environment.NewLine + e);
            EmergencyLog.LogException(e, text);
        }
    }
}
