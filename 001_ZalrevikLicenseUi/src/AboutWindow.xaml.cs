using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace Zalrevik.License.Ui
{
    /// <summary>
    /// Non-modal About window hosting the <see cref="AboutPanel"/>. There is
    /// exactly one instance per process: reopening activates the existing
    /// window instead of duplicating it.
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Static and unsynchronised; read and written only from the Dispatcher thread, as
        /// ShowSingleton requires.
        /// </summary>
        private static AboutWindow _instance;

        // Forgets the shared instance.
        public static void ResetInstance() { _instance = null; }

        public AboutWindow(LicenseClient client, string selfProductCode, string selfDisplayName, string selfVersion)
        {
            InitializeComponent();
            // Keeps the window inside the work area with a 48-pixel margin; since the height
            // follows the content, a long list scrolls in the panel's ScrollViewer instead of
            // running off-screen.
            MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 48);
            Panel.Configure(client, selfProductCode, selfDisplayName, selfVersion);
            // The refresh starts after load so the window appears first; RefreshSafeAsync swallows
            // errors because this lambda is async void.
            Loaded += async (_, __) => await RefreshSafeAsync();
        }

        /// <summary>
        /// Shows the one shared window, owning it to the host window so it floats
        /// independently of the ribbon/tab. Must run on the WPF Dispatcher that
        /// created the window.
        /// </summary>
        public static void ShowSingleton(IntPtr ownerHwnd, LicenseClient client,
            string selfProductCode, string selfDisplayName, string selfVersion)
        {
            try
            {
                if (_instance != null)
                {
                    // A second call only brings the existing window forward; the arguments of that
                    // call are ignored.
                    try { _instance.Activate(); } catch { }
                    return;
                }

                var w = new AboutWindow(client, selfProductCode, selfDisplayName, selfVersion);
                if (ownerHwnd != IntPtr.Zero)
                {
                    try
                    {
                        new WindowInteropHelper(w).Owner = ownerHwnd;
                        // Centring on the owner applies only when setting the owner succeeded.
                        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    catch
                    {
                    }
                }

                // Assigned before Show so a re-entrant call during showing activates this window
                // instead of creating another.
                _instance = w;
                // Clearing on Closed lets the next call create a fresh window.
                w.Closed += (_, __) => _instance = null;
                w.Show(); // non-modal: independent of the clicked ribbon tab
            }
            catch
            {
                // Any failure leaves no stale instance, so the next call can try again.
                _instance = null;
            }
        }

        private async Task RefreshSafeAsync()
        {
            try { await Panel.RefreshAsync(); } catch { }
        }
    }
}
