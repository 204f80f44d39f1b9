using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Zalrevik.License.Ui
{
    /// <summary>
    /// A small bottom-right, non-modal "what's new in the version you just installed" toast —
    /// peripheral and auto-dismissing, never a modal interruption.
    /// Shown at most once per session: the first process to create a named kernel event wins.
    /// Ownership: pass the host's main window HWND so the toast stays above the host window.
    /// </summary>
    public partial class UpdateToast : Window
    {
        // Holds the named session event so it stays alive for the lifetime of the process.
        private static EventWaitHandle _sessionGuard = null;

        private readonly Action _onView;
        private DispatcherTimer _timer;
        private static readonly TimeSpan AutoDismiss = TimeSpan.FromSeconds(9);

        private UpdateToast(string body, Action onView)
        {
            InitializeComponent();
            _onView = onView ?? (() => { });
            if (!string.IsNullOrEmpty(body))
                BodyText.Text = body;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Shows the toast at most once per session (named kernel event guard).
        /// ownerHwnd: the host main window handle (0 = no owner).
        /// onView: invoked when the user clicks "See what's new".
        /// </summary>
        public static void MaybeShow(IntPtr ownerHwnd, string body, Action onView)
        {
            if (!ClaimSessionOnce())
                return;

            try
            {
                UpdateToast toast = new UpdateToast(body, onView);
                if (ownerHwnd != IntPtr.Zero)
                {
                    // A failure to set the owner leaves an unowned toast instead of suppressing
                    // it.
                    try { new WindowInteropHelper(toast).Owner = ownerHwnd; } catch { }
                }
                toast.Show();
            }
            catch
            {
                // A passive toast must never disturb the host.
            }
        }

        // Named kernel event: the FIRST caller in this session wins; concurrent siblings and
        // later launches in the same session lose. No toast if the event cannot be created.
        private static bool ClaimSessionOnce()
        {
            try
            {
                // "Local\" scopes the name to the current login session, so each session shows the
                // toast at most once.
                EventWaitHandle waitHandle = new EventWaitHandle(
                    false, EventResetMode.ManualReset, @"Local\NortaNex.UpdateToast.session.v1", out bool created);
                if (!created)
                {
                    waitHandle.Dispose(); // another instance already claimed this session
                    return false;
                }
                // The static reference keeps the handle open; disposing it would free the name and
                // let a later launch show the toast again.
                _sessionGuard = waitHandle; // keep the handle alive for the whole session
                return true;
            }
            catch
            {
                // Any failure counts as already claimed, so no toast is shown.
                return false;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Bottom-right of the primary work area (above the taskbar).
            Rect work = SystemParameters.WorkArea;
            // Placed on Loaded because ActualWidth and ActualHeight are only known after layout;
            // this gives a 16-pixel margin from the work-area corner.
            Left = work.Right - ActualWidth - 16;
            Top = work.Bottom - ActualHeight - 16;

            _timer = new DispatcherTimer { Interval = AutoDismiss };
            _timer.Tick += (_, __) => CloseSafe();
            _timer.Start();
        }

        private void OnView(object sender, RoutedEventArgs e)
        {
            // Closes before running the callback, so a callback that throws or blocks cannot keep
            // the toast open.
            CloseSafe();
            try { _onView(); } catch { }
        }

        private void OnClose(object sender, RoutedEventArgs e) => CloseSafe();

        private void CloseSafe()
        {
            // Stops the timer so a later tick cannot close the window a second time.
            try { _timer?.Stop(); } catch { }
            _timer = null;
            try { Close(); } catch { }
        }
    }
}
