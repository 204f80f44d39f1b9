/*
 * Tests LicenseClient against the stub licence server, started in-process on a free loopback port,
 * with a temporary cache folder for each test. The last test runs InstalledAddins.Discover against
 * entries it writes to the current user's registry. Dispose closes every server a test started and
 * deletes its cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using Zalrevik.License;

namespace Tests
{
    public sealed class LicenseClientTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own cache folder.
        /// </summary>
        private readonly string _cache = Path.Combine(Path.GetTempPath(), "license-" + Guid.NewGuid().ToString("N"));
        private readonly List<HttpListener> _servers = new List<HttpListener>();

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and released before the
            // server binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private string Serve(params string[] options)
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            // The prefix becomes args[0] of the stub, followed by the test's options.
            _servers.Add(LicenseServer.Program.Start(new[] { prefix }.Concat(options).ToArray()));
            return prefix;
        }

        public void Dispose()
        {
            _servers.ForEach(s => s.Close());
            if (Directory.Exists(_cache))
                Directory.Delete(_cache, true);
        }

        [Fact]
        public async Task SignIn_LoadsTheAccount_AndSignOutForgetsItInTheCache()
        {
            string url = Serve("--account", "ana@example.test;Ana Lee;Lee Works");
            var client = new LicenseClient(url, _cache);
            Assert.True(await client.LoginAsync());
            Assert.True(client.IsAuthenticated);
            Assert.Equal(new[] { "ana@example.test", "Ana Lee", "Lee Works" },
                new[] { client.AccountEmail, client.AccountDisplayName, client.AccountCompany });

            // A second client on the same folder shows that the token and account were written to
            // the cache file.
            var reopened = new LicenseClient(url, _cache);
            Assert.True(reopened.IsAuthenticated);
            Assert.Equal("ana@example.test", reopened.AccountEmail);

            reopened.SignOut();
            Assert.False(reopened.IsAuthenticated);
            // new string[3] holds three nulls, so all three account fields are gone.
            Assert.Equal(new string[3], new[] { reopened.AccountEmail, reopened.AccountDisplayName, reopened.AccountCompany });
            // A third client shows that SignOut saved the cleared token to disk.
            Assert.False(new LicenseClient(url, _cache).IsAuthenticated);
        }

        [Fact]
        public async Task License_StaysRefused()
        {
            // The empty third field gives an empty company; sign-in works, but the stub answers
            // every licence call with 403.
            var client = new LicenseClient(Serve("--account", "ana@example.test;Ana Lee;"), _cache);
            Assert.True(await client.LoginAsync());

            // HeartbeatAsync and TrialAsync turn the 403 into false, while ListEntitlementsAsync
            // lets Ok throw with the server's error code.
            Assert.False(await client.HeartbeatAsync());
            Assert.False(await client.TrialAsync("revit-bom"));
            // No entitlements were ever cached, so the offline read finds nothing to license.
            Assert.False(client.GetEntitlement("revit-bom").Licensed);
            var refused = await Assert.ThrowsAsync<ZalrevikLicenseException>(() => client.ListEntitlementsAsync());
            Assert.Equal("license_refused", refused.Code);
        }

        [Fact]
        public async Task Refresh_CachesTheCatalogOfLatestVersions()
        {
            var client = new LicenseClient(Serve("--latest", "revit-bom=1.3.0"), _cache);
            // Without a sign-in, RefreshAsync skips the account and loads only the catalog.
            await client.RefreshAsync();

            Assert.Equal("1.3.0", client.GetLatestVersion("revit-bom"));
            Assert.Null(client.GetLatestVersion("acad-frame"));
        }

        [Fact]
        public async Task Errors_RefusedSignInIsFalse_AndNoServerThrows()
        {
            // A stub started without --account refuses every sign-in with 403, which LoginAsync
            // turns into false.
            Assert.False(await new LicenseClient(Serve(), _cache).LoginAsync());

            // A freshly probed port has no server, so the request fails and SendAsync throws with
            // code "offline".
            var offline = new LicenseClient("http://127.0.0.1:" + FreePort() + "/", _cache);
            await Assert.ThrowsAsync<ZalrevikLicenseException>(() => offline.RefreshAsync());
        }

        [Fact]
        public void Discover_ReadsTheRegisteredAddins()
        {
            const string root = @"Software\Dornetec Studio\Add-ins";
            // These entries go under HKEY_CURRENT_USER, so Discover lists them after any
            // machine-wide ones.
            using (RegistryKey addins = Registry.CurrentUser.CreateSubKey(root))
            {
                using (RegistryKey bom = addins.CreateSubKey("TestBom"))
                {
                    bom.SetValue("DisplayName", "BOM Export");
                    bom.SetValue("ProductCode", "revit-bom");
                    bom.SetValue("Version", "1.2.0");
                    bom.SetValue("DownloadUrl", "https://download.example/bom");
                }
                // A subkey with no values still comes back from Discover, with null fields.
                addins.CreateSubKey("TestBare").Dispose();
            }
            try
            {
                // Mono keeps registry key names in lower case; Windows keeps their case.
                Dictionary<string, InstalledAddin> found = InstalledAddins.Discover()
                    .ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);
                InstalledAddin bom = found["TestBom"];
                Assert.Equal(new[] { "BOM Export", "revit-bom", "1.2.0", "https://download.example/bom" },
                    new[] { bom.DisplayName, bom.ProductCode, bom.Version, bom.DownloadUrl });
                Assert.Null(found["TestBare"].ProductCode);
            }
            finally
            {
                // Only the two test subkeys are removed, so the Add-ins key itself stays.
                Registry.CurrentUser.DeleteSubKeyTree(root + @"\TestBom");
                Registry.CurrentUser.DeleteSubKeyTree(root + @"\TestBare");
            }
        }
    }
}
