using System;
using System.Windows;
using Zalrevik.License.Ui;

namespace Zalrevik.License.Example
{
    /// <summary>
    /// The host add-in's part, for one sample add-in: creates the licence client and opens the
    /// library's dialogs. Usage: Example.exe [serverUrl]
    /// </summary>
    internal static class Program
    {
        private const string ProductCode = "revit-bom";
        private const string ProductName = "BOM Export";
        private const string Version = "1.2.0";

        [STAThread]
        private static void Main(string[] args)
        {
            var client = new LicenseClient(args.Length > 0 ? args[0] : "https://licensing.example/");
            // Explicit shutdown while the modal dialog runs, so closing it does not end the app.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            var license = new LicenseWindow(client, ProductCode, ProductName, currentVersion: Version);
            license.ShowDialog();
            if (!license.IsLicensed)
                MessageBox.Show(ProductName + " is not licensed: its commands stay locked.", ProductName);

            AboutWindow.ShowSingleton(IntPtr.Zero, client, ProductCode, ProductName, Version);
            UpdateToast.MaybeShow(IntPtr.Zero, ProductName + " " + Version + " is installed.",
                () => AboutWindow.ShowSingleton(IntPtr.Zero, client, ProductCode, ProductName, Version));

            app.ShutdownMode = ShutdownMode.OnLastWindowClose;
            app.Run();
        }
    }
}
