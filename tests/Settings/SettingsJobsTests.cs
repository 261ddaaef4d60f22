/*
 * Exercises settings dialogs and the jobs they start against the shared app. RatesAndGeoServer, a
 * class fixture, starts a server with fixed exchange rates and an address-to-country map, and
 * points the three app settings at it until the class finishes. Each test saves the state it
 * changes (filters, source settings, application settings, proxy) and restores it in a finally
 * block, because the app is shared by the whole collection. Forms are shown and driven through
 * their controls, found by name or type with the recursive All and Find helpers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using APICommon;
using APICommon.Common;
using Core;
using LantaRel;
using Xunit;
using CurrencyManager = Core.CurrencyManager;

namespace Tests.Settings
{
    /// <summary>
    /// A stand-in server playing the exchange-rate feed and the address and country look-ups, with
    /// the app's settings for them pointed at it while the tests run.
    /// </summary>
    public sealed class RatesAndGeoServer : IDisposable
    {
        /// <summary>
        /// The same three keys the constructor sets, so Dispose removes exactly what was added.
        /// </summary>
        private static readonly string[] Keys = { "ExchangeRateFeedUrl", "ExternalIpUrl", "GeoIpUrl" };
        public readonly string Root;
        private readonly Process _server;

        public RatesAndGeoServer()
        {
            // Rates are given against GBP=1, so for example 1 USD is 1/1.5 GBP and 1 JPY is
            // 1.25/200 EUR; the loopback address maps to DE.
            _server = AppFixture.StartStubServer("--rates GBP=1,EUR=1.25,USD=1.5,JPY=200 --countries 127.0.0.1=DE", out Root);
            // %COUNTRYCODE% and {0} are placeholders that the app fills in.
            AppFixture.SetAppSetting("ExchangeRateFeedUrl", Root + "/ExchangeRates/%COUNTRYCODE%/rss.xml");
            AppFixture.SetAppSetting("ExternalIpUrl", Root + "/ip");
            AppFixture.SetAppSetting("GeoIpUrl", Root + "/country/{0}");
        }

        public void Dispose()
        {
            // Settings are removed before the server is killed, so nothing later reads addresses
            // of a stopped server.
            foreach (string key in Keys) AppFixture.SetAppSetting(key, null);
            if (!_server.HasExited) _server.Kill();
        }
    }

    [Collection("App")]
    public class SettingsJobsTests : IClassFixture<RatesAndGeoServer>
    {
        private readonly ApplicationLogic _app;
        private readonly RatesAndGeoServer _server;

        /// <summary>
        /// xUnit injects the collection fixture and the class fixture.
        /// </summary>
        public SettingsJobsTests(AppFixture fixture, RatesAndGeoServer server)
        {
            _app = fixture.App;
            _server = server;
        }

        private static DLL_Track Track(string artist, string label, params string[] genres)
        {
            // The GUID title makes each track distinct, and the catalogue number and source
            // address are derived from it.
            var track = new DLL_Track("T " + Guid.NewGuid().ToString("N"), artist, "", label, genres, DateTime.Today, "http://127.0.0.1/preview.mp3", null);
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "wav", "cat-" + track.Title));
            track.AddSource("Beatport", "http://127.0.0.1/track/" + track.Title);
            return track;
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each control followed by all of its descendants, so controls nested in
            // panels and tabs are found.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private static T Find<T>(Control form, string name) where T : Control
        {
            // Single throws if no control or more than one has the name, so a renamed control
            // fails the test here.
            return (T)All(form).Single(c => c.Name == name);
        }

        [Fact]
        public void FiltersSavedFromTheDialogAreThereAfterARestartAndFilterTracksByTheirRules()
        {
            // ToList takes a snapshot, so the finally block can restore the filters even after
            // both rebuilds replace them.
            List<DLL_Filter> before = _app.GetFilters().ToList();
            try
            {
                // As FiltersGUI's Ok hands over its lists: first added, then one changed and one removed.
                _app.RebuildFilters(before.Concat(new[]
                {
                    new DLL_Filter("artist", "Exclude", "Nox Vale", "contains"), new DLL_Filter("label", "Exclude", "Grey Pier", "contains"),
                    new DLL_Filter("genre", "Exclude", "Trance", "is only"), new DLL_Filter("artist", "Include", "Ora Finch", "is only")
                }).ToList());
                // The second list changes the label filter from "contains" to "is only" and
                // replaces the artist include with a label include, so the stored set must follow
                // the latest list.
                _app.RebuildFilters(before.Concat(new[]
                {
                    new DLL_Filter("artist", "Exclude", "Nox Vale", "contains"), new DLL_Filter("label", "Exclude", "Grey Pier", "is only"),
                    new DLL_Filter("genre", "Exclude", "Trance", "is only"), new DLL_Filter("label", "Include", "Dock", "is only")
                }).ToList());

                // A new FilterManager on the same data manager reads the filters back from
                // storage, as after a restart.
                var restarted = new FilterManager(_app.GetDataAccessManager());
                Assert.Contains(restarted.GetFilters(), f => f.Key == "label" && f.Value == "Grey Pier" && f.Type == "is only" && f.IsExclude());
                Assert.DoesNotContain(restarted.GetFilters(), f => f.Value == "Ora Finch");

                var kept = new[] { Track("Ora Finch", "Grey Pier Records", "House"), Track("Ora Finch", "Dock", "Trance", "House") };
                // Under Exclude: the first dropped track's artist contains the excluded name; the
                // second's label equals the "is only" label apart from case; the third's only
                // genre is the excluded one, while the second kept track keeps House beside it.
                var dropped = new[] { Track("DJ Nox Vale", "Dock", "House"), Track("Ora Finch", "grey pier", "House"), Track("Ora Finch", "DOCK", "Trance") };
                List<DLL_Track> all = kept.Concat(dropped).ToList();
                Assert.Equal(kept, restarted.FilterTracks(all, FilterMode.Exclude, false));
                // Under Include only the "is only" label include is left, matching the labels
                // equal to it apart from case, in the input order.
                Assert.Equal(new[] { kept[1], dropped[0], dropped[2] }, restarted.FilterTracks(all, FilterMode.Include, false));
            }
            finally
            {
                // Rebuilding from the snapshot undoes both rebuilds for later tests.
                _app.RebuildFilters(before);
            }
        }

        [Fact]
        public void IgnoringFromATrackRemovesItsMatchesFromThePlaylistAndKeepsTheFilter()
        {
            string artist = "Ignore Me " + Guid.NewGuid().ToString("N");
            // "Ignore Me " is 10 characters, so Substring(10) is just the GUID, and the third
            // artist does not contain the full filtered name.
            var tracks = new List<DLL_Track> { Track(artist, "Pier"), Track(artist + " feat. Someone", "Pier"), Track("Stays " + artist.Substring(10), "Pier") };
            _app.AddOrUpdateTracksToPlaylist(tracks, false);
            var filter = new DLL_Filter("artist", "exclude", artist, "contains");
            try
            {
                // The first two artists contain the filtered name, so only the third track should
                // stay on the playlist.
                _app.AddFilterAndFilterPlaylist(filter);

                // The shared playlist holds other tests' tracks, so only this test's tracks are
                // compared.
                Assert.Equal(new[] { tracks[2] }, _app.GetPlaylistArray().Where(t => tracks.Contains(t)));
                Assert.Contains(filter, _app.GetFilters());
            }
            finally
            {
                _app.RemoveFilters(new List<DLL_Filter> { filter });
                _app.RemoveTrackFromPlaylist(tracks[2], false, false);
            }
        }

        [Fact]
        public void WhoIFollowListsFollowedArtistsAndLabelsButNotIgnoredOnes()
        {
            var ignored = new DLL_Filter("artist", "exclude", "Kai Ignored", "contains");
            _app.AddFilter(ignored);
            // The name is padded with spaces, and the list is expected to hold it trimmed.
            _app.FollowArtist(" Kai Followed ");
            _app.FollowPublishingLabel("Followed Label");
            try
            {
                Assert.Contains("Kai Followed", _app.GetFollowedArtists());
                // The excluded artist is not followed, so the test expects it absent from the
                // followed list.
                Assert.DoesNotContain("Kai Ignored", _app.GetFollowedArtists());
                Assert.Contains("Followed Label", _app.GetFollowedPublishingLabels());
                Assert.True(_app.IsFollowingSomething());
            }
            finally
            {
                _app.UnFollowArtist("Kai Followed");
                _app.UnFollowPublishingLabel("Followed Label");
                _app.RemoveFilters(new List<DLL_Filter> { ignored });
            }
            // These checks run after cleanup, so unfollowing must take effect at once.
            Assert.DoesNotContain("Kai Followed", _app.GetFollowedArtists());
            Assert.DoesNotContain("Followed Label", _app.GetFollowedPublishingLabels());
        }

        [Fact]
        public void SourcesDialogSavesUntickedGenresWhichGetLatestThenSkipsAndLabelsStoresWithoutGenres()
        {
            // XML deep copies, so the finally block can restore state the dialog changes in place.
            var genres = ObjectCopier.CloneViaXml(_app.GetSupressedGenresState());
            var settings = ObjectCopier.CloneViaXml(_app.GetDatasourceSettings());
            // Two stores that can get latest tracks and have more than one genre are needed, so
            // that one can keep some genres ticked.
            List<TrackDatasource> stores = _app.GetAllDatasources().Where(d => d.CanGetLatest && d.GetAllGenres().Count > 1).Take(2).ToList();
            // A store that cannot get latest tracks is expected to have a tab with an explanation
            // instead of genre boxes.
            TrackDatasource noGenres = _app.GetAllDatasources().First(d => !d.CanGetLatest);
            string genre = stores[0].GetAllGenres().Keys.First();
            var form = new SourcesGUI(_app);
            try
            {
                form.Show();
                var boxes = All(form).OfType<CheckBox>().Where(c => c.Tag is CheckboxGenreContext).ToList();
                Func<CheckBox, string> storeOf = c => ((CheckboxGenreContext)c.Tag).SelectedDatasourceName;
                // Only the chosen genre is unticked for the first store; every box of the second
                // store is unticked.
                foreach (CheckBox box in boxes.Where(c => storeOf(c) == stores[0].GetName())) box.Checked = ((CheckboxGenreContext)box.Tag).SelectedGenreName != genre;
                foreach (CheckBox box in boxes.Where(c => storeOf(c) == stores[1].GetName())) box.Checked = false;
                TabPage other = All(form).OfType<TabPage>().Single(p => p.Text == noGenres.GetLabel());
                Assert.Contains(All(other).OfType<Label>(), l => l.Text.StartsWith("This source doesn't support getting new tracks by genre"));
                // Clicking Ok is what saves the ticks as suppressed genres.
                All(form).OfType<Button>().Single(b => b.Text == "Ok").PerformClick();

                Assert.Equal(stores[0].GetAllGenres().Keys.Where(g => g != genre), stores[0].GetUnsupressedGenres().Keys);
                Assert.True(_app.GetDataAccessManager().LoadSupressedGenres()[stores[0].GetName()][genre]);
                // After cursors are reset, the first store still has unticked-in genres to fetch,
                // while the second, with all unticked, has none.
                _app.GetDatasourceManager().ResetAllCursors();
                Assert.True(stores[0].ChunksToFetch());
                Assert.False(stores[1].ChunksToFetch());
            }
            finally
            {
                form.Dispose();
                _app.SetDatasourceUserSettings(settings, genres);
            }
        }

        [Fact]
        public void WizardSavesTheChosenStoresForSearchingAndTheMusicFormat()
        {
            var genres = ObjectCopier.CloneViaXml(_app.GetSupressedGenresState());
            var settings = ObjectCopier.CloneViaXml(_app.GetDatasourceSettings());
            bool lossless = _app.GetApplicationSettings().bPreferredFormatIsLossless;
            List<TrackDatasource> searchable = _app.GetAllDatasources().Where(d => d.CanGetLatest && d.CanSearch).Take(2).ToList();
            try
            {
                // As for a new user: every store's genres known, no saved store settings yet.
                var fresh = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
                // Every store's genres known as empty maps, with no saved store settings, as for a
                // new user.
                foreach (TrackDatasource store in searchable) fresh[store.GetName()] = new SerializableDictionary<string, bool>();
                _app.SetDatasourceUserSettings(new SerializableDictionary<string, SerializableDictionary<string, bool>>(), fresh);
                // Only the first searchable store is chosen for searching, so the second must be
                // saved as not used.
                _app.SetPreferredDatasourceGenres(new List<string> { searchable[0].GetName() }, new List<string>());
                _app.SetPreferredMusicFormat("lossy");

                // Read back from storage rather than memory, to show the choices were saved.
                var saved = _app.GetDataAccessManager().LoadDatasourceSettings();
                Assert.True(saved[searchable[0].GetName()]["UseWhenSearching"]);
                Assert.False(saved[searchable[1].GetName()]["UseWhenSearching"]);
                Assert.False(_app.GetDataAccessManager().LoadApplicationSettings().bPreferredFormatIsLossless);
            }
            finally
            {
                _app.SetDatasourceUserSettings(settings, genres);
                _app.GetApplicationSettings().bPreferredFormatIsLossless = lossless;
                // Saving restores the stored format too, not just the value in memory.
                _app.SaveApplicationSettings();
            }
        }

        [Fact]
        public void GeneralSettingsAreSavedAndTheNewCurrencysRatesComeFromTheFeedWhileAFailedFeedKeepsTheOldOnes()
        {
            DLL_Settings before = ObjectCopier.Clone(_app.GetApplicationSettings());
            // The chosen currency always differs from the current one, so the dialog must report
            // an international change.
            string currency = before.CurrencyCode == "JPY" ? "USD" : "JPY";
            var form = new SettingsGUI(_app);
            try
            {
                form.Show();
                Find<NumericUpDown>(form, "PlayTimeSeconds").Value = 17;
                Find<CheckBox>(form, "ExcludeTracksOnCompilations").Checked = !before.ExcludeTracksOnCompilations;
                Find<TextBox>(form, "MoveFilesAfterTaggingLocation").Text = "/music/tagged";
                Find<ComboBox>(form, "Currency").SelectedValue = currency;
                Find<Button>(form, "OkButton").PerformClick();
                Assert.True(form.InternationalSettingsChanged);
                // Rates for the new currency come from the feed the class fixture serves.
                _app.RefreshExchangeRates();

                DLL_Settings restarted = _app.GetDataAccessManager().LoadApplicationSettings();
                Assert.Equal(17, restarted.iFastPreviewSeconds);
                Assert.Equal(!before.ExcludeTracksOnCompilations, restarted.ExcludeTracksOnCompilations);
                Assert.Equal("/music/tagged", restarted.MoveFileLocationAfterTagging);
                Assert.Equal(currency, restarted.CurrencyCode);
                string other = currency == "JPY" ? "EUR" : "GBP";
                double expected = currency == "JPY" ? 1.25 / 200 : 1 / 1.5;
                // Worked values: JPY to EUR is 1.25/200 = 0.00625, USD to GBP is 1/1.5 ≈ 0.66667,
                // compared to 5 decimals.
                Assert.Equal(expected, CurrencyManager.ConvertPriceToCurrency(1, currency, other), 5);

                DateTime audRefreshed = CurrencyManager.ExchangeRatesLastRefreshed("AUD");
                CurrencyManager.RefreshExchangeRates("AUD", true);
                // The feed has no AUD rates, so the forced refresh fails and the last-refreshed
                // time must stay unchanged.
                Assert.Equal(audRefreshed, CurrencyManager.ExchangeRatesLastRefreshed("AUD"));
            }
            finally
            {
                form.Dispose();
                // Restores and saves the settings cloned before the dialog ran.
                _app.SetAndSaveApplicationSettings(before);
            }
        }

        [Fact]
        public void NetworkSettingsAreSavedAndThenStoreAndBackendRequestsGoThroughTheProxy()
        {
            // Port 0 gives a free port for a listener that plays an HTTP proxy.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var requestLines = new List<string>();
            new Thread(() =>
            {
                // Accepts exactly two connections, one for the store request and one for the
                // backend request.
                for (int i = 0; i < 2; i++)
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        lock (requestLines) requestLines.Add(reader.ReadLine());
                        // Headers are read up to the blank line that ends them before the fixed
                        // answer is written.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        // Connection: close with Content-Length 2 lets the client read "ok" and
                        // finish.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            DLL_Settings before = ObjectCopier.Clone(_app.GetApplicationSettings());
            var form = new NetworkSettingsGUI(_app);
            try
            {
                form.Show();
                Find<CheckBox>(form, "UseProxyCheckBox").Checked = true;
                Find<TextBox>(form, "ProxyAddressTextBox").Text = "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port;
                Find<Button>(form, "OkButton").PerformClick();
                Assert.True(form.NetworkSettingsChanged);
                Assert.True(_app.GetDataAccessManager().LoadApplicationSettings().UseProxy);
                _app.SetupProxy();

                // Hosts under .invalid never resolve, so "ok" can only come through the proxy.
                Assert.Equal("ok", NetworkHelper.GetContentFromURL("http://store.proxied.invalid/page"));
                Assert.Equal("ok", ApiUtils.SendGetRestRequest("http://backend.proxied.invalid/api", null, null, null).asString);
                // A client using an HTTP proxy sends the absolute URL in the request line, which
                // shows both requests went through it, store first.
                Assert.Equal(new[] { "GET http://store.proxied.invalid/page HTTP/1.1", "GET http://backend.proxied.invalid/api HTTP/1.1" }, requestLines);
            }
            finally
            {
                form.Dispose();
                _app.SetAndSaveApplicationSettings(before);
                // SetupProxy runs again so the restored settings apply to later tests.
                _app.SetupProxy();
                proxy.Stop();
            }
        }

        [Fact]
        public void FirstStartCountryComesFromTheLookUpsAndFallsBackToTheRegionWhenTheyFail()
        {
            // The server maps the loopback address to DE, so the look-ups are expected to give DE.
            Assert.Equal("DE", CurrencyManager.ResolveGeoLocation());

            // Pointing the country look-up at an unknown path makes it fail and forces the
            // fallback.
            AppFixture.SetAppSetting("GeoIpUrl", _server.Root + "/country/unknown-{0}");
            try
            {
                string region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
                // The fallback is expected to be the current region's two-letter code, or GB when
                // that code is empty.
                Assert.Equal(string.IsNullOrEmpty(region) ? "GB" : region, CurrencyManager.ResolveGeoLocation());
            }
            finally
            {
                // Restores the working address for later tests in this class.
                AppFixture.SetAppSetting("GeoIpUrl", _server.Root + "/country/{0}");
            }
        }
    }
}
