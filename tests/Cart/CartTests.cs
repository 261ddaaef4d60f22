/*
 * Drives the cart, tagging and link-opening paths of the shared app from its forms and helpers.
 * The constructor gives each test instance its own folder holding a shell script that appends
 * every address it is given to a log. It points the BrowserCommand and StoreForwarderUrl app
 * settings at that script and at a fixed forwarder prefix, and Dispose removes both settings.
 * Private form members are reached by reflection through the Hidden flags and the Call helper.
 * Shortlisted builds priced tracks, WriteWav writes real audio to tag, and Opened polls the log so
 * a test sees what the browser was given.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.ShoppingCartLogic;
using LantaRel;
using LantaRel.ShoppingCart;
using Xunit;

namespace Tests.Cart
{
    /// <summary>
    /// The shopping cart, tagging, and the links that open in the browser (a script that records
    /// each address stands in for the browser).
    /// </summary>
    [Collection("App")]
    public class CartTests : IDisposable
    {
        /// <summary>
        /// Private and static members are included so GetField and GetMethod find the forms'
        /// non-public fields and handlers.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The script only logs addresses, so nothing fetches this prefix; tests just compare
        /// opened addresses that begin with it.
        /// </summary>
        private const string Forwarder = "http://127.0.0.1:9/ForwardTo/";
        private readonly AppFixture _fixture;
        private readonly ApplicationLogic _app;
        private readonly string _dir;
        /// <summary>
        /// The script appends one line per open, so the line count is the number of opens made
        /// since this instance's folder was created.
        /// </summary>
        private readonly string _browserLog;

        public CartTests(AppFixture fixture)
        {
            _fixture = fixture;
            _app = fixture.App;
            // A GUID folder per test instance keeps opens from earlier tests out of the log that
            // Opened counts.
            _dir = Path.Combine(fixture.Home, "cart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            _browserLog = Path.Combine(_dir, "browser.log");
            string script = Path.Combine(_dir, "browser.sh");
            // The script appends its first argument, the address, as one line to the log.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"" + _browserLog + "\"\n");
            // The script must be executable to be run as a command, and WaitForExit makes sure the
            // mode is set before any test opens a link.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            // SetAppSetting changes the process-wide appSettings, so these values reach every
            // later test unless Dispose removes them.
            AppFixture.SetAppSetting("BrowserCommand", script);
            AppFixture.SetAppSetting("StoreForwarderUrl", Forwarder);
        }

        public void Dispose()
        {
            // Passing null removes the key, so later tests in the collection use the app's own
            // browser and forwarder settings again.
            AppFixture.SetAppSetting("BrowserCommand", null);
            AppFixture.SetAppSetting("StoreForwarderUrl", null);
        }

        [Fact]
        public void BuyingAStoreCartSendsItToTheBackendAndOpensTheStoreCartThroughTheForwarder()
        {
            // The test reads the currency from the settings instead of fixing it, because the
            // prices and the expected symbol both follow it.
            string currency = _app.GetApplicationSettings().CurrencyCode;
            // The two prices are 0.50 and 2.00, and the test expects the track to start in the
            // cart of the cheaper store.
            DLL_Track track = Shortlisted("Cart Buy " + Guid.NewGuid().ToString("N"), "Beatport|0.50|BP-1", "JunoDownload|2.00|JD-1");
            var ui = new MainShoppingCartUI();
            // Building the cart fills the private table with one panel per store, named by the
            // store name followed by "Cart".
            Call(ui, "BuildCartContents");
            var table = (TableLayoutPanel)typeof(MainShoppingCartUI).GetField("_cartLayoutPanel", Hidden).GetValue(ui);
            var beatport = (FlowLayoutPanel)table.Controls["BeatportCart"];
            var juno = (FlowLayoutPanel)table.Controls["JunoDownloadCart"];

            // The track is in the cart of its cheapest store, priced in the chosen currency.
            var box = beatport.Controls.Cast<RichTextBox>().Single(b => b.Tag == track);
            // "0." matches the 0.50 price and "2." the 2.00 price, whatever digits the formatting
            // puts after the point.
            string symbol = global::Core.CurrencyManager.GetCurrencySymbol(currency);
            Assert.Contains("Beatport " + symbol + "0.", box.Text);
            Assert.Contains("JunoDownload " + symbol + "2.", box.Text);

            // Moved to the other store's cart, it is bought there.
            Call(ui, "MoveCartItemToStoreCart", box, juno);
            // The move must reparent the text box, and the panel's Tag carries the store context
            // whose header names the store.
            Assert.Same(juno, box.Parent);
            Assert.StartsWith("Juno", ((StoreCartContext)juno.Tag).Header.Text);
            // The buy button is passed as the sender, as a real click on that store's button would
            // pass it.
            Call(ui, "StoreBuyButtonClick", ((StoreCartContext)juno.Tag).BuyButton, EventArgs.Empty);

            // The server's admin state is expected to hold one line per bought cart: cart id, app
            // instance id, store name and the number of tracks in that panel.
            string state = new WebClient().DownloadString(_fixture.ServerRoot + "/admin/state");
            Assert.Contains(ShoppingCartHelper.CartID + " app " + ApplicationLogic.ApplicationInstanceId + " store JunoDownload tracks " + juno.Controls.Count, state);
            // Only the part before "&appId=" is compared, and the target is the URL-encoded
            // "store:" name plus the store, followed by the cart id.
            Assert.Equal(Forwarder + "?targetUrl=" + HttpUtility.UrlEncode("store:JunoDownload") + "&cartId=" + ShoppingCartHelper.CartID, Opened(1)[0].Split(new[] { "&appId=" }, StringSplitOptions.None)[0]);
            ui.Dispose();

            // "Remove from Cart and Shortlist" takes it off the shortlist.
            ShoppingCartHelper.RemoveTracksFromShortlist(new List<DLL_Track> { track });
            Assert.DoesNotContain(track, _app.GetShortlistArray());
        }

        [Fact]
        public void TaggingAWavConvertsItTagsItMovesItAndTakesTheTrackOffTheShortlist()
        {
            DLL_Track track = Shortlisted("Cart Tag " + Guid.NewGuid().ToString("N"), "Beatport|1.29|BP-2");
            string wav = Path.Combine(_dir, "Tag Me.wav");
            WriteWav(wav);
            string cover = Path.Combine(_dir, "cover.png");
            using (var image = new Bitmap(8, 8)) image.Save(cover, ImageFormat.Png);
            DLL_Settings settings = _app.GetApplicationSettings();
            string moveBefore = settings.MoveFileLocationAfterTagging;
            bool removeBefore = settings.RemoveFileFromShortlistAfterTagging;
            settings.MoveFileLocationAfterTagging = Path.Combine(_dir, "tagged");
            settings.RemoveFileFromShortlistAfterTagging = true;
            // Keeping the lambda in a variable lets the finally block unsubscribe the same
            // delegate from the static event; otherwise it would keep firing in later tests.
            TaggingGUI.TrackTaggedHandler processTagged = t => _app.ProcessTaggedTrack(t);
            TaggingGUI.TrackTaggedEvent += processTagged;
            try
            {
                // The reflected fields play the user's choices: the file to tag, conversion on,
                // and a cover already downloaded.
                var tagging = new TaggingGUI(track, _app);
                ((TextBox)typeof(TaggingGUI).GetField("FileToTag", Hidden).GetValue(tagging)).Text = wav;
                typeof(TaggingGUI).GetField("_doConversion", Hidden).SetValue(tagging, true);
                typeof(TaggingGUI).GetField("_downloadedCoverArtPath", Hidden).SetValue(tagging, cover);
                // Tagging runs synchronously here, so the finally block restores the settings only
                // after the tagged track has been processed.
                Call(tagging, "TagButtonClick", null, EventArgs.Empty);
            }
            finally
            {
                TaggingGUI.TrackTaggedEvent -= processTagged;
                // Restoring in finally puts the shared settings object back even when tagging
                // throws.
                settings.MoveFileLocationAfterTagging = moveBefore;
                settings.RemoveFileFromShortlistAfterTagging = removeBefore;
            }

            // Conversion is expected to make an .aiff with the same base name, and the move
            // setting to put it in the tagged folder, with no copy left beside the source.
            string moved = Path.Combine(_dir, "tagged", "Tag Me.aiff");
            Assert.False(File.Exists(Path.Combine(_dir, "Tag Me.aiff")));
            // TagLib is given the MIME type explicitly so it reads the file as AIFF.
            using (TagLib.File file = TagLib.File.Create(moved, "audio/x-aiff", TagLib.ReadStyle.None))
            {
                // The title is expected as StringHelper.Capitalise makes it, and the genre as the
                // first of the track's two genres.
                Assert.Equal(StringHelper.Capitalise(track.Title), file.Tag.Title);
                Assert.Equal("House", file.Tag.FirstGenre);
                Assert.Equal("image/png", file.Tag.Pictures.Single().MimeType);
            }
            Assert.DoesNotContain(track, _app.GetShortlistArray());
        }

        [Fact]
        public void AFileThatCannotBeConvertedOrTaggedIsReportedAndNotMoved()
        {
            string notAudio = Path.Combine(_dir, "broken.wav");
            // A text file with a .wav name gives conversion and tagging input they cannot read.
            File.WriteAllText(notAudio, "not a sound file");
            Assert.Null(_app.ConvertWavToAiff(notAudio));
            Assert.False(ApplicationLogic.TagFile(notAudio, new TrackTAGS("T", "A", "R", "L", "2024", "House", null, ""), Path.Combine(_dir, "tagged")));
            // Both failures must leave the source file where it was.
            Assert.True(File.Exists(notAudio));
        }

        [Fact]
        public void SeeItOnAndFindItOnOpenTheStoreAndSearchPagesThroughTheForwarder()
        {
            // A track with no prices and one store source is enough to build both kinds of link.
            var track = new DLL_Track("Find Title", "Find Artist", "", "", new[] { "House" }, DateTime.Today, "", null);
            track.AddSource("Beatport", "https://www.beatport.com/track/find-title/123");
            string seeItOn = _app.BuildSeeItOnURL(track.Sources[0]);
            string findItOn = _app.GetCustomFindItOnLinks()[0].GetURL(track);
            // Both opens pass the app instance id, so both are expected in the log wrapped in the
            // forwarder address with that id appended.
            NetworkHelper.OpenURLInBrowser(seeItOn, ApplicationLogic.ApplicationInstanceId);
            NetworkHelper.OpenURLInBrowser(findItOn, ApplicationLogic.ApplicationInstanceId);

            Assert.StartsWith("https://www.beatport.com/track/find-title/123", seeItOn);
            Assert.Equal("http://soundcloud.com/search?q=Find%20Artist%20Find%20Title", findItOn);
            string appId = "&appId=" + HttpUtility.UrlEncode(ApplicationLogic.ApplicationInstanceId);
            // OrderBy on whether a line holds the search site puts the store page (false) before
            // the search page (true), whatever order the script logged them in.
            Assert.Equal(new[] { Forwarder + "?targetUrl=" + HttpUtility.UrlEncode(seeItOn) + appId, Forwarder + "?targetUrl=" + HttpUtility.UrlEncode(findItOn) + appId }, Opened(2).OrderBy(u => u.Contains("soundcloud")));
        }

        [Fact]
        public void TheHelpPagesOpenInTheBrowser()
        {
            string[] pages = { _app.GetFacebookSollavanFanPageUrl(), _app.GetSupportPageUrl(), _app.GetPrivacyPolicyPageUrl(), _app.GetTermsAndConditionsPageUrl() };
            // Waiting after each open for one more log line keeps the log in the same order as the
            // array; the four addresses are distinct, so IndexOf finds each page's own position.
            foreach (string page in pages)
            {
                NetworkHelper.OpenURLInBrowser(page);
                Opened(Array.IndexOf(pages, page) + 1);
            }

            // These opens carry no app instance id, and the test expects the plain addresses
            // without the forwarder prefix.
            Assert.Equal(new[] { "http://www.facebook.com/outdoorappexample", "http://www.product.example/Support", "http://www.product.example/assets/legal/privacy.txt", "http://www.product.example/assets/legal/terms.txt" }, Opened(4));
        }

        /// <summary>
        /// A new shortlist track; each price is "Store|price|catalogue number", in the chosen
        /// currency and format.
        /// </summary>
        private DLL_Track Shortlisted(string title, params string[] prices)
        {
            string currency = _app.GetApplicationSettings().CurrencyCode;
            // Format and currency follow the settings so each price matches what the cart shows
            // for the user's choices.
            string format = _app.GetApplicationSettings().bPreferredFormatIsLossless ? "wav" : "mp3";
            var track = new DLL_Track(title, "Cart Artist", "Cart Remixer", "Cart Label", new[] { "House", "Techno" }, new DateTime(2024, 5, 17), "", null);
            // Each "Store|price|catalogue" entry splits into three parts; for example "BP|0.50|X"
            // gives store BP, price 0.5 parsed with the invariant culture, and catalogue X, which
            // also ends the source address.
            foreach (string[] p in prices.Select(p => p.Split('|')))
            {
                track.AddPrice(p[0], new PriceData(double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), global::Core.CurrencyManager.GetCurrencySymbol(currency), currency, format, p[2]));
                track.AddSource(p[0], "https://www.example-store.test/" + p[2]);
            }
            // Liking with false is expected to put the track on the shortlist, and the assertion
            // stops the test if it does not.
            Assert.True(_app.LikePlaylistTrack(track, false));
            return track;
        }

        /// <summary>
        /// The addresses the browser was given, once there are count of them.
        /// </summary>
        private string[] Opened(int count)
        {
            // Polls at most 100 times, 100 ms apart, about ten seconds, until the log has count
            // lines.
            for (int i = 0; i < 100 && (!File.Exists(_browserLog) || File.ReadAllLines(_browserLog).Length < count); i++)
            {
                Thread.Sleep(100);
            }
            // If the count is never reached, the shorter list (or an empty one when the log was
            // never created) is returned and the caller's asserts fail.
            return File.Exists(_browserLog) ? File.ReadAllLines(_browserLog) : new string[0];
        }

        private static object Call(object target, string method, params object[] args)
        {
            // GetMethod looks up by name alone, so an overloaded handler would throw an
            // ambiguous-match error, and exceptions thrown inside the handler come wrapped in
            // TargetInvocationException.
            return target.GetType().GetMethod(method, Hidden).Invoke(target, args);
        }

        /// <summary>
        /// A second of 16-bit stereo silence at 44.1 kHz.
        /// </summary>
        private static void WriteWav(string path)
        {
            // 44100 frames times 4 bytes (2 channels of 2 bytes each) gives 176400 data bytes.
            const int dataBytes = 44100 * 4;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts everything after it: 4 bytes of "WAVE", a 24-byte fmt chunk
                // and the 8-byte data header, so 36 plus the data.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // fmt chunk: 16-byte body, format 1 (PCM), 2 channels, 44100 Hz, 176400 bytes per
                // second, block align 4, 16 bits per sample.
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
                // The data chunk is all zero bytes, which is silence in 16-bit PCM.
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes); w.Write(new byte[dataBytes]);
            }
        }
    }
}
