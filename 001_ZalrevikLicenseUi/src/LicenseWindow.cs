using System;
using System.Windows;

namespace Zalrevik.License.Ui
{
    /// <summary>Embeddable wrapper: one [LicensePanel] in a small dialog, for TaskDialog buttons / "Buy" menu items.</summary>
    public partial class LicenseWindow : Window
    {
        /// <summary>True while the panel reports a licensed entitlement; false once it reports none.</summary>
        public bool IsLicensed { get; private set; }

        public LicenseWindow(LicenseClient client, string productCode, string productName,
            string portalUrl = null, string currentVersion = null, string downloadUrl = null, int trialDays = 14)
        {
            InitializeComponent();
            Title = "License — " + (string.IsNullOrEmpty(productName) ? productCode : productName);
            Panel.Configure(client, productCode, productName, portalUrl, trialDays, currentVersion, downloadUrl);
            // Subscribed after Configure but before the first refresh, so the first render already
            // updates IsLicensed.
            Panel.LicenseStateChanged += (_, licensed) => IsLicensed = licensed;
            // An async void handler; RefreshSafeAsync must swallow everything, because an
            // exception here would reach the dispatcher unhandled.
            Loaded += async (_, __) => await RefreshSafeAsync();
        }

        private async System.Threading.Tasks.Task RefreshSafeAsync()
        {
            try
            {
                // Catches what RefreshAsync rethrows, such as the InvalidOperationException or
                // non-license errors.
                await Panel.RefreshAsync();
            }
            catch
            {
                // LicensePanel.RefreshAsync already renders license errors itself.
            }
        }
    }
}
