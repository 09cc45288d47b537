// Stand-in for the core program, the rest of the client, which these machines do not have. It takes
// the splash from the starter and closes it, as the core does once its own window is up.
using System;

namespace com.sap.nw.nwbc.core.implementation
{
    public class App
    {
        public static void NwbcMain(IDisposable splash)
        {
            Console.Error.WriteLine("NwbcCore: took the splash (" + splash.GetType().FullName + ")");
            splash.Dispose();
        }

        static void Main()
        {
        }
    }
}
