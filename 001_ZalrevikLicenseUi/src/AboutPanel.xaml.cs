/*
 * Fills an About panel with the signed-in account and a list of add-ins, each with its license
 * state and whether an update is available. The host calls Configure first to hand over the
 * license client and this add-in's identity, then calls RefreshAsync. RefreshAsync renders the
 * account, refreshes the client, fetches entitlements and renders the account again.
 * BuildAddinRows then merges the entitlements with locally discovered add-ins into sorted rows.
 * The sign-in and sign-out buttons call the client and end with another RefreshAsync, so all
 * rendering goes through that one path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zalrevik.License.Ui
{
    /// <summary>
    /// Hosted About panel used by CAD add-ins (.NET Framework 4.8 WPF).
    /// Shows branding, the signed-in customer account, the list of add-ins
    /// (installed + licensed) with per-add-in license expiry and update status,
    /// plus support contact links.
    /// </summary>
    public partial class AboutPanel : UserControl
    {
        /// <summary>
        /// Stays null until Configure runs. Every use checks for null, so without a client the
        /// panel still lists locally discovered add-ins as not signed in.
        /// </summary>
        private LicenseClient _client;
        /// <summary>
        /// An empty code turns off both the self-row insertion and the host filtering in
        /// BuildAddinRows.
        /// </summary>
        private string _selfProductCode = string.Empty;
        private string _selfDisplayName = string.Empty;
        /// <summary>
        /// May be null. BuildAddinRows turns it into an empty string when it builds the self row.
        /// </summary>
        private string _selfVersion;
        /// <summary>
        /// The three status brushes are read once from this control's resources, so
        /// InitializeComponent must run before these lookups.
        /// </summary>
        private readonly Brush _ok;
        private readonly Brush _warn;
        private readonly Brush _muted;
        
        public AboutPanel()
        {
            InitializeComponent();
            _ok = (Brush)Resources["OkBrush"];
            _warn = (Brush)Resources["WarnBrush"];
            _muted = (Brush)Resources["MutedBrush"];
            // Contacts are built once here and are never refreshed later.
            ContactList.ItemsSource = BuildContacts();
        }

        /// <summary>Wires the live license client and this add-in's identity.</summary>
        public void Configure(LicenseClient client, string selfProductCode, string selfDisplayName, string selfVersion)
        {
            _client = client;
            _selfProductCode = selfProductCode ?? string.Empty;
            // A null or empty display name falls back to the product code, so ("revit-bom", null,
            // ...) shows "revit-bom".
            _selfDisplayName = string.IsNullOrEmpty(selfDisplayName) ? _selfProductCode : selfDisplayName;
            _selfVersion = selfVersion;
        }

        /// <summary>
        /// Refreshes the account state and add-in list. Call from the UI thread.
        /// </summary>
        public async Task RefreshAsync()
        {
            // Renders the cached client state at once, before any network await, so the panel is
            // never blank while the refresh runs.
            RenderAccount();

            IReadOnlyList<LicenseSummary> online = Array.Empty<LicenseSummary>();
            if (_client != null)
            {
                // Failures are swallowed so the panel still renders. ConfigureAwait(true) resumes
                // on the UI thread, which the Render methods need because they touch controls.
                try { await _client.RefreshAsync().ConfigureAwait(true); } catch { }
                // If this throws, online stays an empty array and the list shows installed add-ins
                // only.
                try { online = await _client.ListEntitlementsAsync().ConfigureAwait(true); }
                catch { }
            }

            // Second render picks up any sign-in state the refresh changed.
            RenderAccount();

            RenderAddins(online);
        }

        /// <summary>Fills the panel with sample content for previews.</summary>
        public void ShowSampleData()
        {
            // Writes straight to the controls without touching _client; a later RefreshAsync
            // overwrites all of it.
            CustomerNameText.Text = "Alex Sample";
            AccountEmailText.Text = "alex@demo.example";
            CustomerCompanyText.Text = "Dornetec Demo Co.";
            CustomerCompanyText.Visibility = Visibility.Visible;
            AccountHintText.Text = "Signed in to Dornetec Studio.";
            AccountButton.Visibility = Visibility.Collapsed;
            FooterLogoutButton.Visibility = Visibility.Visible;
            AddinList.ItemsSource = new List<AddinRow>
            {
                new AddinRow
                {
                    Name = "Vault Management",
                    StatusLine = "Perpetual license",
                    StatusBrush = _ok,
                    VersionLine = "Version 0.1.0",
                    HasUpdate = true,
                    UpdateLine = "Update available",
                    DownloadUrl = "https://flowaystudio.example/download",
                },
                new AddinRow
                {
                    Name = "BOM Export",
                    StatusLine = "Subscription - 185 days left, until 31/12/2026",
                    StatusBrush = _ok,
                    VersionLine = "Version 1.2.0",
                },
                new AddinRow
                {
                    Name = "Frame Generator",
                    StatusLine = "Not activated",
                    StatusBrush = _muted,
                    VersionLine = "Version 0.3.0",
                },
            };
            AddinEmptyText.Visibility = Visibility.Collapsed;
        }

        private void RenderAccount()
        {
            string email = null;
            string name = null;
            string company = null;
            bool signedIn = false;
            // Property reads are guarded, so a throwing getter is treated as signed out. Being
            // signed in needs both IsAuthenticated and a non-empty email.
            try
            {
                email = _client?.AccountEmail;
                name = _client?.AccountDisplayName;
                company = _client?.AccountCompany;
                signedIn = _client?.IsAuthenticated == true && !string.IsNullOrEmpty(email);
            }
            catch
            {
            }

            if (signedIn)
            {
                // A blank display name falls back to a generic customer label.
                CustomerNameText.Text = string.IsNullOrWhiteSpace(name)
                    ? "Dornetec Studio customer"
                    : name;
                AccountEmailText.Text = email;
                // The company line is collapsed rather than left empty when no company is known.
                if (string.IsNullOrWhiteSpace(company))
                {
                    CustomerCompanyText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    CustomerCompanyText.Text = company;
                    CustomerCompanyText.Visibility = Visibility.Visible;
                }

                AccountHintText.Text = "Signed in to Dornetec Studio.";
                AccountButton.Visibility = Visibility.Collapsed;
                FooterLogoutButton.Visibility = Visibility.Visible;
                return;
            }

            CustomerNameText.Text = "Not signed in";
            AccountEmailText.Text = "Sign in to see your customer details.";
            CustomerCompanyText.Visibility = Visibility.Collapsed;
            AccountHintText.Text = "Sign in to see your add-in licenses.";
            // The button caption is set only in the signed-out branch; when signed in the button
            // is simply hidden.
            AccountButton.Content = "Sign in";
            AccountButton.Visibility = Visibility.Visible;
            FooterLogoutButton.Visibility = Visibility.Collapsed;
        }

        private void RenderAddins(IReadOnlyList<LicenseSummary> online)
        {
            var rows = BuildAddinRows(online);
            AddinList.ItemsSource = rows;
            // The empty-state text is always updated, but it is visible only when there are no
            // rows.
            AddinEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AddinEmptyText.Text = _client?.IsAuthenticated == true
                ? "No Dornetec Studio add-ins installed or licensed yet."
                : "Sign in to see your add-in licenses.";
        }

        // The same-host prefix of a product code (the part before '-'), or the
        // whole code when it has no '-'.
        private static string HostOf(string productCode)
        {
            // Examples: "revit-bom" gives "revit" and "acad" gives "acad". A leading dash, as in
            // "-x", gives i = 0, so the whole "-x" comes back.
            if (string.IsNullOrEmpty(productCode)) return string.Empty;
            int i = productCode.IndexOf('-');
            return i > 0 ? productCode.Substring(0, i) : productCode;
        }

        /// <summary>
        /// Builds plugin rows from installed add-ins plus entitled products,
        /// restricted to add-ins of this host (the same-host prefix, e.g.
        /// "revit-*", "acad-*") when this add-in's own host is known.
        /// When the same-host prefix is unknown, the full union is shown.
        /// Must run on the UI thread.
        /// </summary>
        private List<AddinRow> BuildAddinRows(IReadOnlyList<LicenseSummary> online)
        {
            // Keys are case-insensitive, so the last summary wins for codes that differ only in
            // case. Summaries without a code are dropped.
            var entitled = new Dictionary<string, LicenseSummary>(StringComparer.OrdinalIgnoreCase);
            foreach (LicenseSummary s in online)
            {
                if (!string.IsNullOrEmpty(s.ProductCode)) entitled[s.ProductCode] = s;
            }

            var installed = new Dictionary<string, InstalledAddin>(StringComparer.OrdinalIgnoreCase);
            foreach (InstalledAddin a in InstalledAddins.Discover())
            {
                // Uses the add-in's Key when it has no product code; later duplicates overwrite
                // earlier ones.
                string key = !string.IsNullOrEmpty(a.ProductCode) ? a.ProductCode : a.Key;
                if (!string.IsNullOrEmpty(key)) installed[key] = a;
            }

            // Make sure this add-in itself is listed as installed.
            if (!string.IsNullOrEmpty(_selfProductCode) && !installed.ContainsKey(_selfProductCode))
            {
                // Builds an entry from the Configure values only when discovery did not already
                // find this add-in, so the host add-in always has a row.
                installed[_selfProductCode] = new InstalledAddin(
                    _selfProductCode, _selfDisplayName, _selfProductCode, _selfVersion ?? string.Empty, null);
            }

            // Ordered union with installed codes first. seen keeps a code that is both installed
            // and entitled from appearing twice.
            var codes = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string code in installed.Keys) if (seen.Add(code)) codes.Add(code);
            foreach (string code in entitled.Keys) if (seen.Add(code)) codes.Add(code);

            // Restrict to add-ins of this host via the product code's same-host
            // prefix (the part before '-', e.g. "revit-*"). When the prefix is
            // unknown, fall back to the full union.
            string selfHost = HostOf(_selfProductCode);
            // Example: with selfHost "revit", "REVIT-bom" is kept (the comparison ignores case)
            // and "acad-bom" is dropped. An empty self code skips this filter.
            if (selfHost.Length > 0)
            {
                var hostCodes = new List<string>();
                foreach (string code in codes)
                {
                    if (string.Equals(HostOf(code), selfHost, StringComparison.OrdinalIgnoreCase))
                        hostCodes.Add(code);
                }
                codes = hostCodes;
            }

            var rows = new List<AddinRow>();
            foreach (string code in codes)
            {
                installed.TryGetValue(code, out InstalledAddin add);
                entitled.TryGetValue(code, out LicenseSummary lic);

                // Name precedence is the installed display name, then the entitlement's product
                // name, then the raw code.
                string name = add?.DisplayName ?? lic?.ProductName ?? code;
                (string statusLine, Brush statusBrush) = LicenseStatus(code, lic);

                // Only installed add-ins show a version; entitled-only rows leave this line empty.
                string versionLine = add != null && !string.IsNullOrEmpty(add.Version)
                    ? "Version " + add.Version
                    : string.Empty;

                // Update status is determined by comparing the catalog's latest
                // version against the installed version: only a strictly
                // higher-version update is shown.
                bool hasUpdate = false;
                string updateLine = string.Empty;
                string updateUrl = null;
                // Only installed add-ins with a known version are checked. With no client, latest
                // is null and no update is shown.
                if (add != null && !string.IsNullOrEmpty(add.Version))
                {
                    string latest = _client?.GetLatestVersion(code);
                    if (!string.IsNullOrEmpty(latest) && IsSemverNewer(latest, add.Version))
                    {
                        hasUpdate = true;
                        updateLine = "Update available: " + latest;
                        // Falls back to the general download page when the add-in has no download
                        // URL of its own.
                        updateUrl = string.IsNullOrEmpty(add.DownloadUrl)
                            ? "https://flowaystudio.example/download"
                            : add.DownloadUrl;
                    }
                }

                rows.Add(new AddinRow
                {
                    Name = name,
                    StatusLine = statusLine,
                    StatusBrush = statusBrush,
                    VersionLine = versionLine,
                    HasUpdate = hasUpdate,
                    UpdateLine = updateLine,
                    DownloadUrl = updateUrl,
                    UpdateText = "Update",
                });
            }

            // Sorts by name ignoring case. List.Sort is not stable, so rows with equal names can
            // come out in any order.
            rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return rows;
        }

        /// <summary>
        /// Checked in order: active and perpetual, active subscription with an expiry suffix, then
        /// inactive, which shows the raw status in the warning brush. Codes missing from the list
        /// are looked up one by one through GetEntitlement; an exception or an unlicensed result
        /// gives "Not activated".
        /// </summary>
        private (string, Brush) LicenseStatus(string code, LicenseSummary lic)
        {
            if (lic != null)
            {
                if (lic.IsActive && lic.IsPerpetual)
                    return ("Perpetual license", _ok);

                if (lic.IsActive)
                    return ("Subscription" + ExpiryText(lic.ExpiresAt), _ok);

                return ("License: " + StatusLabel(lic.Status), _warn);
            }

            // Not in the entitlement list — ask the client directly.
            if (_client != null && !string.IsNullOrEmpty(code))
            {
                try
                {
                    Entitlement e = _client.GetEntitlement(code);
                    if (e.Licensed)
                    {
                        if (e.Perpetual) return ("Perpetual license", _ok);
                        return ("Activated" + ExpiryText(e.ExpiresAt), _ok);
                    }
                }
                catch
                {
                }
            }

            return ("Not activated", _muted);
        }

        private static string ExpiryText(DateTimeOffset? expiresAt)
        {
            if (expiresAt == null) return string.Empty;
            // Converts to local time before taking the date, so the day count follows the user's
            // calendar.
            DateTimeOffset exp = expiresAt.Value.ToLocalTime();
            // Both operands are bare dates, so the difference is a whole number of days and the
            // time of day has no effect. For example, an expiry three calendar days ahead gives 3.
            int days = (int)Math.Ceiling((exp.Date - DateTimeOffset.Now.Date).TotalDays);
            // In a custom format, "/" is replaced by the current culture's date separator, so the
            // text follows the user's culture.
            string dmy = exp.ToString("dd/MM/yyyy");
            if (days > 0) return " - " + days + " days left, until " + dmy;
            // Zero means the expiry falls on today's date; negative counts are reported as already
            // expired.
            if (days == 0) return " - expires today (" + dmy + ")";
            return " - expired on " + dmy;
        }

        private static string StatusLabel(string status)
        {
            // Matching ignores case, and both spellings of cancelled map to one label. An
            // unrecognised status is shown exactly as received, and a null or empty one becomes
            // "unknown".
            switch ((status ?? string.Empty).ToLowerInvariant())
            {
                case "expired": return "expired";
                case "cancelled":
                case "canceled": return "cancelled";
                case "active": return "active";
                default: return string.IsNullOrEmpty(status) ? "unknown" : status;
            }
        }

        private static List<ContactRow> BuildContacts()
        {
            return new List<ContactRow>
            {
                new ContactRow { Label = "Email", Value = "hello@flowaystudio.example", Href = "mailto:hello@flowaystudio.example" },
                new ContactRow { Label = "Zalo · Telegram · WhatsApp", Value = "0900 000 000", Href = "https://zalo.me/84900000000" },
            };
        }

        // True when dotted semver 'a' is strictly greater than 'b' (lenient,
        // missing/non-numeric parts compare as 0).
        private static bool IsSemverNewer(string a, string b)
        {
            // Example: "1.10" against "1.9" compares 10 with 9 and returns true. "1.2" against
            // "1.2.0" pads the missing part as 0, ends equal and returns false. A part like
            // "0-beta" fails to parse and counts as 0.
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length && int.TryParse(pa[i], out int x) ? x : 0;
                int vb = i < pb.Length && int.TryParse(pb[i], out int y) ? y : 0;
                if (va > vb) return true;
                if (va < vb) return false;
            }
            return false;
        }

        /// <summary>
        /// An async void handler, so every exception is caught here to keep it from reaching the
        /// dispatcher. The button stays disabled during the call so repeat clicks are blocked.
        /// </summary>
        private async void OnAccountClick(object sender, RoutedEventArgs e)
        {
            if (_client == null) return;
            AccountButton.IsEnabled = false;
            try
            {
                bool ok = await _client.LoginAsync().ConfigureAwait(true);
                // The heartbeat is sent only after a successful login. The refresh on the next
                // line runs whether login succeeded or not.
                if (ok) { try { await _client.HeartbeatAsync().ConfigureAwait(true); } catch { } }
                await RefreshAsync().ConfigureAwait(true);
            }
            catch { }
            finally { AccountButton.IsEnabled = true; }
        }

        private async void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            if (_client == null) return;
            FooterLogoutButton.IsEnabled = false;
            try
            {
                // A license failure while signing out still refreshes the panel.
                try { _client.SignOut(); }
                catch (ZalrevikLicenseException) { }
                await RefreshAsync().ConfigureAwait(true);
            }
            catch { }
            finally { FooterLogoutButton.IsEnabled = true; }
        }

        private void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            // Expects the clicked element's Tag to hold an AddinRow. Anything else, or a row
            // without a URL, opens the general download page.
            var row = (sender as FrameworkElement)?.Tag as AddinRow;
            OpenUrl(row?.DownloadUrl ?? "https://flowaystudio.example/download");
        }

        private void OnContactClick(object sender, RoutedEventArgs e)
        {
            // The Tag must be a non-empty string; otherwise the click does nothing.
            string url = (sender as FrameworkElement)?.Tag as string;
            if (!string.IsNullOrEmpty(url)) OpenUrl(url);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                using (var p = new Process())
                {
                    // UseShellExecute hands the URL, including mailto: links, to the system's
                    // default handler. Disposing the Process releases only its handle, not the
                    // launched program. Launch failures are swallowed.
                    p.StartInfo = new ProcessStartInfo(url) { UseShellExecute = true };
                    p.Start();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>One add-in row bound to the AddinList ItemsControl.</summary>
    public sealed class AddinRow
    {
        public string Name { get; set; } = string.Empty;
        public string StatusLine { get; set; } = string.Empty;
        public Brush StatusBrush { get; set; } = Brushes.Gray;
        public string VersionLine { get; set; } = string.Empty;
        public bool HasUpdate { get; set; }
        public string UpdateLine { get; set; } = string.Empty;
        /// <summary>
        /// Null unless BuildAddinRows found a strictly newer version; HasUpdate is set together
        /// with it.
        /// </summary>
        public string DownloadUrl { get; set; }
        public string UpdateText { get; set; } = "Update";
    }

    /// <summary>One contact row.</summary>
    public sealed class ContactRow
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Href { get; set; } = string.Empty;
    }
}
