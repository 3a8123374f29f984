// Stand-in for the outside Microsoft.Shell single-instance helper that App.xaml.cs uses; compiled
// into the program. A named mutex per user is the key: the first process to claim it runs.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// True when this process claimed the key; false while another copy holds it.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            bool createdNew;
            singleInstanceMutex = new Mutex(true, uniqueName + Environment.UserName, out createdNew);
            return createdNew;
        }

        /// <summary>
        /// Lets the key go.
        /// </summary>
        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.ReleaseMutex();
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }
    }
}
