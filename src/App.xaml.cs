using System;
using System.Collections.Generic;
using System.Windows;

namespace SubChan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, Microsoft.Shell.ISingleInstanceApp
    {

        /// <summary>
        /// This key identifies the instance across processes; every copy must use the same value.
        /// </summary>
        private const string Unique = "SubChan";
        [STAThread]
        public static void Main()
        {

            // Only non-administrator runs are limited to one instance. Administrator runs skip the
            // check, so several can run at once.
            if (!IsRunAsAdmin())
            {
                // This returns false when another instance holds the key, and this process then
                // exits without a window.
                if (Microsoft.Shell.SingleInstance<App>.InitializeAsFirstInstance(Unique))
                {
                    var application = new App();

                    // Declare InitializeComponent manually so that it self is clean after compiling.
                    application.InitializeComponent();
                    application.Run();

                    // Allow single instance code to perform cleanup operations
                    Microsoft.Shell.SingleInstance<App>.Cleanup();
                }
            }
            else
            {
                var application = new App();

                // Declare InitializeComponent manually so that it self is clean after compiling.
                application.InitializeComponent();
                application.Run();
            }
        }

        #region ISingleInstanceApp Members

        /// <summary>
        /// Arguments forwarded by a second instance are ignored and always reported as handled.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {

            return true;
        }
        #endregion

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        internal static bool IsRunAsAdmin()
        {
            var wi = System.Security.Principal.WindowsIdentity.GetCurrent();
            var wp = new System.Security.Principal.WindowsPrincipal(wi);
            return wp.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

    }
}
