/*
 * A WPF user control that shows a product's license state and lets the user sign in, buy, start a
 * trial, refresh or sign out through a LicenseClient. Configure must run before anything else: it
 * stores the client and product settings that the handlers and RefreshAsync read, and until then
 * RefreshAsync throws while the client-calling handlers return early. Each action disables the
 * buttons through SetBusy, calls the client, and passes the resulting entitlement to Render.
 * Render picks one of three layouts (licensed, signed in without a license, signed out) and raises
 * LicenseStateChanged. Feedback goes to a separate message line, colored as success or warning.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Zalrevik.License.Ui
{
    /// <summary>
    /// Drop-in license block: Sign in / Buy / Free trial / Refresh / Sign out + status line.
    /// Quick start: panel.Configure(client, "productcode", "Product Name"); await panel.RefreshAsync();
    /// </summary>
    public partial class LicensePanel : UserControl
    {
        private LicenseClient _client;
        private string _productCode = string.Empty;
        private string _productName = string.Empty;
        /// <summary>
        /// Target of the Buy/Renew button. Configure replaces it only when given a non-empty value.
        /// </summary>
        private string _portalUrl = "https://licensing.example/account/license";
        /// <summary>
        /// Used in the trial button label and the trial success message. It starts at 14 and
        /// Configure only ever stores a positive value.
        /// </summary>
        private int _trialDays = 14;
        /// <summary>
        /// When this is null, MaybeShowUpdateBanner never shows the update banner.
        /// </summary>
        private string _currentVersion;
        private string _downloadUrl;

        /// <summary>
        /// Raised at the end of every Render, including the not-licensed renders after an error or
        /// sign-out. It carries whether the rendered entitlement is licensed.
        /// </summary>
        public event EventHandler<bool> LicenseStateChanged;

        public LicensePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// currentVersion: the app's running version (e.g. typeof(MyApp).Assembly.GetName().Version.ToString()).
        /// downloadUrl: your release page (defaults to the standard download page).
        /// </summary>
        public void Configure(LicenseClient client, string productCode, string productName,
            string portalUrl = null, int trialDays = 14, string currentVersion = null, string downloadUrl = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _productCode = productCode ?? throw new ArgumentNullException(nameof(productCode));
            // An empty or null name falls back to the code, so code "abc" with name "" gives the
            // title "License — abc".
            _productName = string.IsNullOrEmpty(productName) ? productCode : productName;
            if (!string.IsNullOrEmpty(portalUrl))
                _portalUrl = portalUrl;
            // Zero or negative values become 14, so trialDays -3 still shows "Start 14-day trial".
            _trialDays = trialDays > 0 ? trialDays : 14;
            _currentVersion = currentVersion;
            _downloadUrl = downloadUrl;
            // The labels are set here so they match the configuration before the first refresh
            // runs.
            TitleText.Text = "License — " + _productName;
            TrialButton.Content = "Start " + _trialDays + "-day trial";
        }

        /// <summary>Re-read cached entitlement, heartbeat online, update the status line + gating.</summary>
        public async Task RefreshAsync()
        {
            if (_client == null)
                throw new InvalidOperationException("Call Configure(...) first.");

            SetBusy(true, "Checking license…");
            try
            {
                // This is a synchronous read of the cached entitlement; the network is used only
                // below.
                Entitlement ent = _client.GetEntitlement(_productCode);

                // When the cached read isn't licensed, claim the device online and re-read.
                if (!ent.Licensed)
                {
                    // The heartbeat result decides whether a second, stable read is made. When it
                    // returns false, the cached unlicensed entitlement is rendered unchanged.
                    bool claimed = await _client.HeartbeatAsync();
                    if (claimed)
                        ent = await _client.GetEntitlementStableAsync(_productCode);
                }

                Render(ent);
            }
            catch (ZalrevikLicenseException ex)
            {
                // Only license exceptions are handled here, by showing the code and rendering the
                // not-licensed layout. Other exceptions propagate after the finally block.
                ShowError("Couldn't verify the license (code " + ex.Code + "). Please try again later.");
                Render(Entitlement.NotLicensed);
            }
            finally
            {
                // A null message leaves the status text that Render set, and only re-enables the
                // buttons.
                SetBusy(false, null);
            }
        }

        private async void OnLoginClick(object sender, RoutedEventArgs e)
        {
            if (_client == null)
                return;

            SetBusy(true, "Opening your browser to sign in…");
            ClearError();
            try
            {
                bool succeeded = await _client.LoginAsync();
                if (!succeeded)
                {
                    ShowError("Sign-in wasn't completed. Please try again.");
                    return;
                }

                // RefreshAsync sets and clears the busy state itself. This handler's finally block
                // then clears it again, which is harmless.
                await _client.HeartbeatAsync();
                await RefreshAsync();
            }
            catch (ZalrevikLicenseException ex)
            {
                ShowError("Sign-in failed (code " + ex.Code + ").");
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        private async void OnTrialClick(object sender, RoutedEventArgs e)
        {
            if (_client == null)
                return;

            SetBusy(true, "Starting your trial…");
            ClearError();
            // This handler has no finally block, so the catch below must re-enable the buttons
            // itself. On the success path, RefreshAsync's finally block does that.
            bool started;
            try
            {
                started = await _client.TrialAsync(_productCode);
            }
            catch (ZalrevikLicenseException ex)
            {
                SetBusy(false, null);
                ShowError("Trial error (code " + ex.Code + ").");
                return;
            }

            // Re-read the entitlement: an existing license may be active even when no trial was started.
            await RefreshAsync();
            bool licensedAfterRefresh = false;
            bool perpetualAfterRefresh = false;
            try
            {
                // The cached entitlement is read again after the refresh to choose a message. If
                // it throws, both flags stay false and the "already used" error is shown.
                Entitlement ent = _client.GetEntitlement(_productCode);
                licensedAfterRefresh = ent.Licensed;
                perpetualAfterRefresh = ent.Perpetual;
            }
            catch (ZalrevikLicenseException)
            {
                // Stay on the safe messaging below.
            }

            // Message priority: a newly started trial first, then an existing license (perpetual
            // or subscription), otherwise the trial-refused warning.
            if (started)
                ShowSuccess("Free trial activated — " + _trialDays + " days. Enjoy " + _productName + "!");
            else if (licensedAfterRefresh)
                ShowSuccess(perpetualAfterRefresh
                    ? "Your existing perpetual license has been activated on this machine."
                    : "Your existing license has been activated on this machine.");
            else
                ShowError("You've already used the free trial on this machine or account. Buy a license to keep using " + _productName + ".");
        }

        private void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            // Only a null download URL falls back to the default page; an empty string is passed
            // through unchanged.
            string url = _downloadUrl ?? "https://licensing.example/download";
            try
            {
                using (Process p = new Process())
                {
                    // UseShellExecute hands the URL to the shell, so it opens in the default
                    // browser instead of being started as an executable.
                    p.StartInfo = new ProcessStartInfo(url) { UseShellExecute = true };
                    p.Start();
                }
            }
            catch
            {
                ShowError("Couldn't open the download page: " + url);
            }
        }

        private void OnBuyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(_portalUrl) { UseShellExecute = true };
                    p.Start();
                }
            }
            catch
            {
                // Any exception is caught, and the URL is shown so the user can open it by hand.
                ShowError("Couldn't open the purchase page. Visit: " + _portalUrl);
            }
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // Any previous message is cleared first, so only the outcome of this refresh is shown.
            ClearError();
            await RefreshAsync();
        }

        private void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            if (_client == null)
                return;

            ClearError();
            try
            {
                _client.SignOut();
                Render(Entitlement.NotLicensed);
                // This replaces the status text that Render just set with an explicit signed-out
                // message.
                StatusText.Foreground = (System.Windows.Media.Brush)Resources["MutedBrush"];
                StatusText.Text = "Signed out. Sign in to activate " + _productName + ".";
            }
            catch (ZalrevikLicenseException ex)
            {
                ShowError("Sign-out failed (code " + ex.Code + ").");
            }
        }

        private void Render(Entitlement ent)
        {
            // A null client counts as not authenticated, which selects the signed-out layout.
            bool authenticated = _client != null && _client.IsAuthenticated;
            if (ent.Licensed)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)Resources["OkBrush"];
                StatusText.Text = ent.Perpetual
                    ? "Activated — perpetual license."
                    : "Activated — subscription" + FormatExpiry(ent.ExpiresAt) + ".";
                DetailText.Text = FormatOfflineLeft(ent.OfflineTimeLeft);
                DetailText.Visibility = Visibility.Visible;

                LoginButton.Visibility = Visibility.Collapsed;
                // A perpetual license hides the button. A subscription keeps it visible, relabeled
                // "Renew" and in the secondary style.
                BuyButton.Visibility = ent.Perpetual ? Visibility.Collapsed : Visibility.Visible;
                BuyButton.Content = "Renew";
                BuyButton.Style = (Style)Resources["SecondaryButton"];
                TrialButton.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Visible;
                // Only the licensed layout checks for an update; the other two branches hide the
                // banner.
                MaybeShowUpdateBanner();
            }
            else if (authenticated)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)Resources["MutedBrush"];
                StatusText.Text = "Your account has no license for " + _productName + ".";
                DetailText.Visibility = Visibility.Collapsed;

                LoginButton.Visibility = Visibility.Collapsed;
                BuyButton.Visibility = Visibility.Visible;
                BuyButton.Content = "Buy license";
                BuyButton.Style = (Style)Resources["PrimaryButton"];
                TrialButton.Visibility = _trialDays > 0 ? Visibility.Visible : Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Visible;
                UpdateBanner.Visibility = Visibility.Collapsed;
            }
            else
            {
                StatusText.Foreground = (System.Windows.Media.Brush)Resources["MutedBrush"];
                StatusText.Text = "Sign in to activate " + _productName + ".";
                DetailText.Visibility = Visibility.Collapsed;

                LoginButton.Visibility = Visibility.Visible;
                BuyButton.Visibility = Visibility.Visible;
                BuyButton.Content = "Buy license";
                BuyButton.Style = (Style)Resources["SecondaryButton"];
                TrialButton.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Collapsed;
                UpdateBanner.Visibility = Visibility.Collapsed;
            }

            LicenseStateChanged?.Invoke(this, ent.Licensed);
        }

        private static string FormatExpiry(DateTimeOffset? expiresAt)
        {
            if (!expiresAt.HasValue)
                return string.Empty;
            // The time is converted to local time before formatting with the "MMM d, yyyy"
            // pattern, so the month abbreviation follows the current culture.
            return ", expires " + expiresAt.Value.ToLocalTime().ToString("MMM d, yyyy");
        }

        private static string FormatOfflineLeft(TimeSpan left)
        {
            // Zero or negative remaining time means offline access has lapsed.
            if (left <= TimeSpan.Zero)
                return "Connect to the internet to renew offline access.";

            // Floor rounds down, so 2.9 days shows "2 more days" and exactly 1.0 shows "1 more
            // day".
            int days = (int)Math.Floor(left.TotalDays);
            if (days >= 1)
                return "Offline access for " + days + " more day" + (days == 1 ? "" : "s") + ".";

            // Less than a day falls through to hours. For example, 12.5 hours shows "12 more
            // hours", and 20 minutes floors to 0 but Max raises it to "1 more hour".
            int hours = Math.Max(1, (int)Math.Floor(left.TotalHours));
            return "Offline access for " + hours + " more hour" + (hours == 1 ? "" : "s") + " — connect soon.";
        }

        private void MaybeShowUpdateBanner()
        {
            // A null client yields a null latest version, which keeps the banner hidden.
            string latest = _client?.GetLatestVersion(_productCode);
            bool newer = !string.IsNullOrEmpty(latest)
                         && !string.IsNullOrEmpty(_currentVersion)
                         && IsSemverNewer(latest, _currentVersion);
            UpdateBanner.Visibility = newer ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>True when a is strictly newer than b (compares numeric segments "1.2.3").</summary>
        private static bool IsSemverNewer(string a, string b)
        {
            // Segments compare as integers, not strings, so "1.10" vs "1.9" is newer (10 > 9).
            // Missing or non-numeric segments count as 0, so "1.2" vs "1.2.0" is not newer.
            string[] aa = a.Split('.');
            string[] bb = b.Split('.');
            int n = Math.Max(aa.Length, bb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < aa.Length && int.TryParse(aa[i], out int xv) ? xv : 0;
                int y = i < bb.Length && int.TryParse(bb[i], out int yv) ? yv : 0;
                if (x > y) return true;
                if (x < y) return false;
            }
            return false;
        }

        private void SetBusy(bool busy, string message)
        {
            // All five action buttons are toggled together, so no second action can start while
            // one is in progress.
            LoginButton.IsEnabled = !busy;
            BuyButton.IsEnabled = !busy;
            TrialButton.IsEnabled = !busy;
            RefreshButton.IsEnabled = !busy;
            LogoutButton.IsEnabled = !busy;
            // Only entering the busy state with a message changes the status line.
            if (busy && message != null)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)Resources["MutedBrush"];
                StatusText.Text = message;
            }
        }

        private void ShowSuccess(string message)
        {
            // Success messages reuse the error line, changing only its brush; ClearError hides it
            // again for either kind.
            ErrorText.Foreground = (System.Windows.Media.Brush)Resources["OkBrush"];
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void ShowError(string message)
        {
            ErrorText.Foreground = (System.Windows.Media.Brush)Resources["WarnBrush"];
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void ClearError()
        {
            ErrorText.Text = string.Empty;
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }
}
