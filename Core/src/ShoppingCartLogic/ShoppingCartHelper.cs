/*
 * Runs the purchase of the user's shortlist at one online store, keeping every piece of state in
 * static fields that all members share. SetAppLogic must run first and SetStore next, since nearly
 * every member reads the application object, the store datasource or the track list they set.
 * StartBuyProcess does one of three things: it opens the store's login or landing page in an
 * embedded browser, adds the tracks at once, or forwards catalogue numbers to the system browser
 * when the store cart cannot be filled. Each page the browser loads comes back through
 * ProcessBrowserResponse, which steps through the BuyStage values. Once login or cookies are
 * settled, it starts a background job that adds the tracks by browser navigation or direct HTTP
 * requests, records the actions and shows the cart. Other members work out which stores can sell
 * which tracks and build the per-store cart tab data, headers and average prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;
using Core.ActionTracking;
using log4net;
using System.Reflection;
using System.Web;
using System.Threading;
using System.Net;

namespace Core.ShoppingCartLogic
{
    /// <summary>
    /// Every field is static, so a process has one buy flow at a time. A new SetStore call replaces
    /// the store and tracks that any flow in progress is using.
    /// </summary>
    public static class ShoppingCartHelper
    {
        #region Declarations & Properties
        
        /// <summary>
        /// Logger named after this class, used for the step-by-step debug trace of the buy flow.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //Local Vars
        private static readonly ContentFetcher ContentFetcher = new ContentFetcher();
        /// <summary>
        /// Null until SetAppLogic runs. Members that read it before then fail with a
        /// NullReferenceException.
        /// </summary>
        private static ApplicationLogic _sollavanApp = null;
        /// <summary>
        /// Current step of the buy flow. It changes only through SetBuyStage, and
        /// ProcessBrowserResponse switches on it to decide what a newly loaded page means.
        /// </summary>
        private static BuyStage _buyStage;

        /// <summary>
        /// Store name, datasource and tracks for the current purchase, all set together by SetStore
        /// and read throughout the buy flow.
        /// </summary>
        private static string _storeName = null;
        private static TrackDatasource _datasource = null;
        private static List<DLL_Track> _tracks;

        /// <summary>
        /// Cookie string and domain handed in by SetCookiesAndDomain. SendURLWithoutBrowser and
        /// GetCsrfToken read them when requests are made outside the embedded browser.
        /// </summary>
        private static string _cookies = "";
        private static string _domain = "";

        /// <summary>
        /// Tracks already recorded as added to each store's cart, keyed by store name.
        /// DoAddTracksToStoreCart checks it so that repeating the add for the same store does not
        /// save the action twice for a track.
        /// </summary>
        private static Dictionary<string, List<DLL_Track>> _addedTracks = new Dictionary<string, List<DLL_Track>>();

        //Internal Properties
        public static string CartID = (DateTime.Now.Ticks / 100000) + StringHelper.RandomString(10);

        //Browser events
        public delegate void NavigateBrowserEventHandler(string url, string postData, string customHeaders);
        /// <summary>
        /// Raised to make the embedded browser load a URL, optionally with post data and custom
        /// headers. With no subscriber, SendURLToBrowser does nothing at all.
        /// </summary>
        public static event NavigateBrowserEventHandler NavigateBrowser;

        public delegate void ModifyBrowserEventHandler(BrowserModifyType type, object data);
        /// <summary>
        /// Raised to change browser state. Here it is used only to push cookies before the cart
        /// page is viewed.
        /// </summary>
        public static event ModifyBrowserEventHandler ModifyBrowser;

        //UI events
        public delegate void ShowMessageEventHandler(string message);
        /// <summary>
        /// Carries short status text for the UI. It is separate from the modal messages raised
        /// through the application object.
        /// </summary>
        public static event ShowMessageEventHandler ShowMessage;

        //External Properties
        public static bool PreferredFormatIsLossless
        {
            get
            {
                // SetAppLogic must be called before this and almost every other member, since they
                // read _sollavanApp.
                return _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless;
            }
        }

        /// <summary>
        /// Read-only view of the current step. Callers cannot set it; only the flow's own
        /// transitions change it.
        /// </summary>
        public static BuyStage BuyStage
        {
            get
            {
                return _buyStage;
            }
        }
        #endregion

        #region Setup

        /// <summary>
        /// Stores the application object every other member depends on, and resets the shared
        /// fetcher's user agent to the application default. A later SetUserAgent call can override
        /// that.
        /// </summary>
        internal static void SetAppLogic(ApplicationLogic appLogic)
        {
            _sollavanApp = appLogic;
            ContentFetcher.SetUserAgent(ApplicationLogic.UserAgentString);
        }

        /// <summary>
        /// The fields are assigned before the lookup is checked. If no datasource is registered
        /// under the name, the exception leaves _storeName and _tracks changed and _datasource
        /// null, so any buy-flow call made afterwards fails.
        /// </summary>
        public static void SetStore(string storeName, List<DLL_Track> tracks)
        {
            _storeName = storeName;
            _datasource = _sollavanApp.GetDatasourceManager().GetRegisteredDatasourceByName(_storeName);            
            _tracks = tracks;

            if (_datasource == null)
            {
                throw new Exception("No datasource found for specified store [" + _storeName + "]");
            }
        }

        /// <summary>
        /// Replaces the user agent on the shared fetcher, so only direct requests use it; the
        /// embedded browser is unaffected.
        /// </summary>
        public static void SetUserAgent(string userAgent)
        {
            LogWriter.Debug("Setting UserAgent on ContentFetcher to [" + userAgent + "]");
            ContentFetcher.SetUserAgent(userAgent);
        }
                
        /// <summary>
        /// Runs before a purchase. It returns true only when CheckForIncompatibleShortlistTracks
        /// reports that every shortlist track is incompatible. The recheck-prices notice is
        /// informational and never makes the result true.
        /// </summary>
        public static bool DoTrackChecks()
        {
            if (CheckForIncompatibleShortlistTracks())
            {
                return true;
            }

            if (PricesShouldBeRechecked())
            {
                List<TrackDatasource> sources = _sollavanApp.GetDatasourceManager().GetRegisteredDatasourcesWhichAreRecheckOnly(true);
                string sourceLabels = "";

                // Joins the source labels as readable text. For labels A, B and C the result is
                // "A, B or C", for two labels "A or B", and for one label just "A".
                for (int i = 0; i < sources.Count; i++)
                {
                    if (sourceLabels.Length > 0)
                    {
                        if (i == sources.Count - 1 && i > 0)
                        {
                            sourceLabels += " or ";
                        }
                        else
                        {
                            sourceLabels += ", ";
                        }
                    }

                    sourceLabels += sources[i].GetLabel();
                }

                // The message goes out as an information box with an OK button, and the method
                // still returns false, so the caller is not stopped.
                _sollavanApp.RaiseShowMessageEvent("Prices may need to be rechecked", "None of the tracks in your Shortlist contain prices from " + sourceLabels + ". This could be because you may not have rechecked prices recently.\n\nIt may be worth rechecking prices from the Tracks menu before you purchase your Shortlist.", MessageType.Information, MessageButtons.OK);
            }

            return false;
        }

        /// <summary>
        /// The result is true when the shortlist and the list of recheck-only sources are both
        /// non-empty and the last recorded recheck action is more than seven days old. An empty
        /// shortlist returns false without looking up any sources.
        /// </summary>
        private static bool PricesShouldBeRechecked()
        {
            bool shouldRecheck = false;
            List<DLL_Track> shortlist = _sollavanApp.GetShortlistArray();
            int matches = 0;

            if (shortlist.Count > 0)
            {
                List<TrackDatasource> recheckSources = _sollavanApp.GetDatasourceManager().GetRegisteredDatasourcesWhichAreRecheckOnly(true);

                if (recheckSources.Count > 0)
                {
                    foreach (DLL_Track track in shortlist)
                    {
                        foreach (TrackDatasource source in recheckSources)
                        {
                            foreach (DLL_TrackPrice p in track.Prices)
                            {
                                if (p.Source.Equals(source.GetName()))
                                {
                                    break;
                                }
                            }

                        }

                        matches++;
                    }                    

                    // Date of the last recheck action taken from the action history. The
                    // AddDays(7) comparison makes a recheck eight days ago count as stale and one
                    // six days ago as recent.
                    DateTime lastRecheckPricesDate = ActionManager.GetLastRecheckPricesAction();

                    if (matches > 0 && lastRecheckPricesDate.AddDays(7) < DateTime.Now)
                    {
                        shouldRecheck = true;                    
                    }
                }
                
            }
            
            return shouldRecheck;
        }

        public static ApplicationLogic GetApplicationController()
        {
            return _sollavanApp;
        }

        /// <summary>
        /// A track is incompatible when no buy-capable store sells it in the preferred format. The
        /// method shows at most one message and returns true only when every shortlist track is
        /// incompatible. An empty shortlist yields no message and false.
        /// </summary>
        private static bool CheckForIncompatibleShortlistTracks()
        {
            List<DLL_Track> incompatibleTracks = new List<DLL_Track>();
            List<DLL_Track> tracks = _sollavanApp.GetShortlistArray();

            foreach (DLL_Track track in tracks)
            {
                // GetStoresWhichCanSellTrack repeats the store scan for every track, so the cost
                // grows with shortlist size times the number of buy-capable datasources.
                if (GetStoresWhichCanSellTrack(track).Count == 0)
                {
                    incompatibleTracks.Add(track);
                }
            }

            if (incompatibleTracks.Count > 0)
            {
                if (_sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless)
                {
                    bool losslessIncompatibleTrackExists = false;

                    foreach (DLL_Track track in incompatibleTracks)
                    {
                        // Only tracks known from exactly one source are checked against lossless
                        // support. A multi-source track never triggers the lossless message.
                        if (track.Sources.Count == 1)
                        {
                            TrackDatasource incompatibleDatasource = _sollavanApp.GetDatasourceManager().GetRegisteredDatasourceByName(track.Sources[0].Source);

                            if (incompatibleDatasource != null && !incompatibleDatasource.SupportsLosslessFormat())
                            {
                                losslessIncompatibleTrackExists = true;
                            }
                        }
                    }

                    if (losslessIncompatibleTrackExists)
                    {
                        _sollavanApp.RaiseShowMessageEvent("Track formats", "Some of the tracks are not available in lossless format.\n\nTo add these tracks to the shopping cart switch off \"Display Prices For Lossless Format\" in the General Settings.", MessageType.Information, MessageButtons.OK);
                        // When the lossless message is shown, the general incompatibility messages
                        // are skipped, but the return value still follows the same rule: true only
                        // if all tracks are incompatible.
                        return (incompatibleTracks.Count == tracks.Count);
                    }
                }
                
                // With 5 shortlist tracks, 5 incompatible ones give this message and true. With 2
                // incompatible ones the count message below is shown and the method falls through
                // to false.
                if (incompatibleTracks.Count == tracks.Count)
                {
                    _sollavanApp.RaiseShowMessageEvent("Tracks incompatible", "The tracks on your shortlist are not compatible with the Shopping Cart feature.\n\nThis is usually because of a missing format, catalogue number or source. Try a Recheck Prices from the Tracks menu or upgrade to the latest version of Sollavan.", MessageType.Information, MessageButtons.OK);
                    return true;
                }
                else
                {

                    // The singular and plural messages differ only in "is" versus "are". One
                    // incompatible track gives "1 of the tracks ... is not compatible".
                    if (incompatibleTracks.Count == 1)
                    {
                        _sollavanApp.RaiseShowMessageEvent("Tracks incompatible", incompatibleTracks.Count + " of the tracks on your shortlist is not compatible with the Shopping Cart feature.\n\nThis is usually because of a missing format, catalogue number or source. Try a Recheck Prices from the Tracks menu or upgrade to the latest version of Sollavan.", MessageType.Information, MessageButtons.OK);
                    }
                    else
                    {
                        _sollavanApp.RaiseShowMessageEvent("Tracks incompatible", incompatibleTracks.Count + " of the tracks on your shortlist are not compatible with the Shopping Cart feature.\n\nThis is usually because of a missing format, catalogue number or source. Try a Recheck Prices from the Tracks menu or upgrade to the latest version of Sollavan.", MessageType.Information, MessageButtons.OK);
                    }

                }
            }

            return false;
        }

        
        #endregion

        #region Buy Flow

        /// <summary>
        /// Entry point of a purchase. It needs SetAppLogic and SetStore first, because _datasource
        /// and _tracks are read straight away. Stores with a usable cart continue through browser
        /// navigation or a direct add; any other store gets its catalogue numbers forwarded.
        /// </summary>
        public static void StartBuyProcess()
        {
            if (_datasource.CanUseShoppingCart)
            {
                string targetUrl = _datasource.GetCartLoginURL();
                if (!string.IsNullOrEmpty(targetUrl))
                {
                    // The stage is set before navigating because ProcessBrowserResponse reads it
                    // when the page comes back. For a store that needs no login it moves on to
                    // WaitingForCookies, so the first loaded page goes straight to adding tracks.
                    SetBuyStage(BuyStage.Loading);
                    SendMessageToUI("Loading store..");

                    if (!_datasource.CartRequiresLogin)
                    {
                        SetBuyStage(BuyStage.WaitingForCookies);
                    }
                    SendURLToBrowser(targetUrl, null, null);
                }
                else
                {
                    // With no login or landing URL there is no page to wait for, so the
                    // add-to-cart job starts at once.
                    AddTracksToStoreCart();
                }
            }
            else
            {
                // The store cart cannot be filled directly, so the catalogue
                // numbers are forwarded to the store through the web server.

                SetBuyStage(BuyStage.NotCapable);

                DLL_Settings settings = _sollavanApp.GetApplicationSettings();
                List<string> catNumberLists = new List<string>();

                // A multi-item store gets every catalogue number joined with "&" into one
                // forwarded URL. Otherwise each catalogue number gets its own URL: numbers A1 and
                // B2 give one URL with "A1&B2" in the first case and two browser openings in the
                // second.
                if (_datasource.CartIsMultiItemCapable)
                {
                    List<string> catnumbers = _datasource.GetAddTracksToCartCatNumberList(_tracks, settings.bPreferredFormatIsLossless);
                    catNumberLists.Add(String.Join("&",catnumbers.ToArray()));
                }
                else
                {
                    catNumberLists.AddRange(_datasource.GetAddTracksToCartCatNumberList(_tracks, settings.bPreferredFormatIsLossless));
                }

                foreach (string param in catNumberLists)
                {
                    // The target, the catalogue numbers and the application instance id are each
                    // URL-encoded separately, so an "&" joined into the catalogue numbers reaches
                    // the forwarder as part of a single parameter value.
                    string url = NetworkHelper.StoreForwarderUrl + "?" +
                                 String.Format("targetUrl={0}&catnumbers={1}&appId={2}",
                                     HttpUtility.UrlEncode("store:" + _datasource.GetName()),
                                     HttpUtility.UrlEncode(param),
                                     HttpUtility.UrlEncode(settings.ApplicationInstanceId));

                    // Opened in the external browser rather than the embedded one, so the buy flow
                    // goes no further inside the application; the stage stays NotCapable.
                    NetworkHelper.OpenURLInBrowser(url);
                }
            }
        }

        //This is the tab data for the SollavanCart tab
        public static List<StoreCartData> GetStoreCartData()
        {
            // Builds one entry per buy-capable store. Each entry holds the shortlist tracks that
            // are cheapest at that store, plus every track the store can supply. Because a track
            // has one cheapest price, it lands in the cheapest list of at most one store.
            List<StoreCartData> storeCartList = new List<StoreCartData>();
            List<DLL_Track> addedTracks = new List<DLL_Track>();

            // The datasource is looked up again by name for each store, so the entry holds the
            // registered instance, not just its label.
            IEnumerable<KeyValuePair<string, string>> datasourceData = GetAllBuyCapableDatasourceNamesLabels();
            foreach (KeyValuePair<string, string> sourceData in datasourceData)
            {
                List<DLL_Track> tracks = GetCheapestTracksFromNamedDatasource(sourceData.Key);
                StoreCartData cartItem = new StoreCartData(_sollavanApp.GetDatasourceManager().GetRegisteredDatasourceByName(sourceData.Key), tracks, GetAvailableTracksFromNamedDatasource(sourceData.Key));

                // Collects the cheapest tracks of every store so one add-to-SollavanCart action
                // can be recorded for all of them after the loop.
                addedTracks.AddRange(tracks);

                //Sorting logic, we need the freebie stores at the top
                int insertIndex = 0;
                // The new entry is placed before the first existing entry whose average price is
                // zero or higher than its own. If no such entry exists, insertIndex stays 0 and
                // the entry goes to the front.
                for (int cartItemCounter = 0; cartItemCounter < storeCartList.Count; cartItemCounter++)
                {
                    if (storeCartList[cartItemCounter].AveragePrice.Equals(0) || storeCartList[cartItemCounter].AveragePrice > cartItem.AveragePrice)
                    {
                        insertIndex = cartItemCounter;
                        break;
                    }
                }

                storeCartList.Insert(insertIndex, cartItem);
            }

            // Runs on every call, so each time the tab data is rebuilt, the add action is saved
            // again for the current cheapest tracks.
            ActionManager.SaveAddToSollavanCartAction(addedTracks);

            return storeCartList;
        }

        public static void ProcessBrowserResponse(string documentText, bool documentValid)
        {
            // This function processes the Nav web- response and schedules
            // further events as required.
            //
            // This function is called when the embedded web browser loads
            // an URL and is about to display it.

            LogWriter.Debug("Processing Browser Response, DocumentValid["+documentValid+"]");

            if (documentValid)
            {
                LogWriter.Debug("BuyStage["+BuyStage+"]");

                // Only Loading, Login and WaitingForCookies react to a page. In any other stage,
                // for example while tracks are being added or after they are added, a loaded page
                // changes nothing.
                switch (BuyStage)
                {
                    // After loading some url.
                    case BuyStage.Loading:
                    {
                        // A store that needs no login was already moved to WaitingForCookies
                        // before navigation, so in that case this stage has nothing to do.
                        if (_datasource.CartRequiresLogin)
                        {
                            // the store requires us to login before anything else
                            // (as well as before adding stuff to the cart).

                            LogWriter.Debug("Cart requires login");
                            if (CheckIfLoggedIn(documentText))
                            {
                                // store reckons we are logged in already
                                SendMessageToUI("Logged in");
                                SetBuyStage(BuyStage.LoggedIn);

                                // next order of business, add tracks to cart
                                AddTracksToStoreCart();
                            }
                            else
                            {
                                // we need to login (show login page)
                                SetBuyStage(BuyStage.Login);   
                                SendMessageToUI("Please log in");                        
                            }
                        }
                        break;
                    }
                    // After submitting the login form.
                    case BuyStage.Login:
                    {
                        LogWriter.Debug("@ BuyStage.Login");
                        // Without a logged-in marker there is no way to tell a login result page
                        // apart, so the stage stays Login and every further page is ignored here
                        // apart from the warning.
                        if (!string.IsNullOrEmpty(_datasource.CartLoggedInString))
                        {
                            // The store knows what a "logged in" page looks like, so
                            // check if we've received one.
                            if (CheckIfLoggedIn(documentText))
                            {
                                // success, the user logged in OK
                                SendMessageToUI("Logged in");
                                SetBuyStage(BuyStage.LoggedIn);

                                // next thing, add tracks to cart
                                AddTracksToStoreCart();
                            }
                            else
                            {
                                // failure to log in?
                                SendMessageToUI("Login failed?");
                            }
                        }
                        else
                        { 
                            // the store does not know what a "logged in page looks like
                            // so do nothing.
                            LogWriter.Warn("No CartLoggedInString to check for login");
                        }
                        break;
                    }
                    case BuyStage.WaitingForCookies:
                    {
                        LogWriter.Debug("@ BuyStage.WaitingForCookies");

                        // else we have received _some_ sort of page and the user
                        // has logging in or we don't have to log in,
                        // so move along, nothing to see here.
                        SetBuyStage(BuyStage.GotCookies);
                        // Any valid page counts as proof that the store session exists, so tracks
                        // are added on the first page received in this stage.
                        AddTracksToStoreCart();

                        break;
                    }
                }
            }
            else
            {
                // An invalid page only produces a status message. The stage stays the same, so the
                // next valid page is handled as if nothing had happened.
                SendMessageToUI("Store failed to load");
            }
        }

        /// <summary>
        /// Decides from the datasource's CartLoggedInString alone. Null or empty always gives
        /// false, so a store with no marker can never be seen as logged in here.
        /// </summary>
        private static bool CheckIfLoggedIn(string documentText)
        {
            // returns true if it looks like the store page we've
            // just received is a page we can see if the user has 
            // just logged in.

            if (!string.IsNullOrEmpty(_datasource.CartLoggedInString))
            {
                string loggedInPattern = _datasource.CartLoggedInString;
                bool patternMustNotExist = false;

                // A leading "!NOT!" inverts the test. For "!NOT!Sign in" the page counts as logged
                // in when it does not contain "Sign in". Replace strips every occurrence of the
                // prefix text, not just the leading one.
                if (loggedInPattern.StartsWith("!NOT!"))
                {
                    patternMustNotExist = true;
                    loggedInPattern = loggedInPattern.Replace("!NOT!", "");
                }

                LogWriter.Debug(String.Format("Looking for Login Pattern[{0}] in document text", loggedInPattern));

                bool success;
                // A plain case-sensitive substring match, so the marker has to appear in the page
                // exactly as configured.
                if (documentText.Contains(loggedInPattern))
                {
                    LogWriter.Debug("Login Pattern Found");
                    success = true;
                }
                else
                {
                    LogWriter.Debug("Login Pattern Not Found");
                    success = false;
                }

                // Exactly one of the two checks can return true. The two mismatching cases fall
                // through to false.
                if (patternMustNotExist && !success)
                {
                    // Pattern must NOT exist and it didn't exist
                    return true;
                }
                
                if (!patternMustNotExist && success)
                {
                    // Pattern must exist and it DID exist
                    return true;
                }
            }
            else
            {
                LogWriter.Debug("Null Login Pattern to check logged in state");
            }

            return false;
        }

        /// <summary>
        /// A null cookie string leaves both the earlier cookies and the earlier domain unchanged,
        /// even when a new domain is passed.
        /// </summary>
        public static void SetCookiesAndDomain(string cookies, string domain)
        {
            // Only the length of the cookie string is logged, not its content.
            if (cookies != null)
            {
                LogWriter.Debug("Setting Cookies and Domain on internal helper class Cookies[" + cookies.Length + " chars] Domain[" + domain + "]");
                _cookies = cookies;
                _domain = domain;
            }
            else
            {
                LogWriter.Debug("Setting Cookies and Domain on internal helper class Cookies[NULL] Domain[" + domain + "]");
            }
        }


        #endregion

        #region Public Getters

        /// <summary>
        /// True when the track has any price from that store whose format matches the user's
        /// lossless or lossy preference. A track with no prices returns false.
        /// </summary>
        public static bool StoreCanSellTrack(string storeName, DLL_Track track)
        {
            foreach (DLL_TrackPrice price in track.Prices)
            {
                if (price.Source.Equals(storeName) && Utils.TrackFormatMatches(price.Format, _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless, true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps store name to label for every buy-capable store that can sell the track.
        /// Dictionary.Add throws ArgumentException if two buy-capable datasources return the same
        /// name.
        /// </summary>
        public static Dictionary<string, string> GetStoresWhichCanSellTrack(DLL_Track track)
        {
            Dictionary<string, string> storeNameLabelMap = new Dictionary<string, string>();
            IEnumerable<KeyValuePair<string, string>> nameLabelList = GetAllBuyCapableDatasourceNamesLabels();

            foreach (KeyValuePair<string, string> nameLabel in nameLabelList)
            {
                if (StoreCanSellTrack(nameLabel.Key, track))
                {
                    storeNameLabelMap.Add(nameLabel.Key, nameLabel.Value);
                }
            }

            return storeNameLabelMap;
        }        

        /// <summary>
        /// The prices come from the datasource manager already ordered. Prices are dropped when
        /// their value is 999999 or more, their format does not match the preference, or they have
        /// no catalogue number. The stem flag is worked out only for the named datasource.
        /// </summary>
        public static CartItemTeaserData GetCartItemTeaserData(DLL_Track track, string datasourceName)
        {
            DLL_Settings settings = _sollavanApp.GetApplicationSettings();
            List<KeyValuePair<DLL_TrackPrice, double>> prices = new List<KeyValuePair<DLL_TrackPrice, double>>();

            foreach (KeyValuePair<DLL_TrackPrice, double> price in _sollavanApp.GetDatasourceManager().GetOrderedAccuratePricesForTrack(track, settings.bPreferredFormatIsLossless, settings.CurrencyCode))
            {
                // Both the value limit and the format check are needed: the manager is given the
                // format preference, but each returned price is still checked against it.
                if (price.Value < 999999 && Utils.TrackFormatMatches(price.Key.Format, settings.bPreferredFormatIsLossless, true) && !string.IsNullOrEmpty(price.Key.CatNumber))
                {
                    prices.Add(price);
                }
            }

            bool hasStems = false;
            // Stops at the first stem-lossy or stem-lossless price from the named datasource. A
            // stem price from any other source does not count.
            foreach (DLL_TrackPrice p in track.Prices)
            {
                if (p.Source.Equals(datasourceName))
                {
                    if (p.Format.Equals("stem-lossy") || p.Format.Equals("stem-lossless"))
                    {
                        hasStems = true;
                        break;
                    }
                }
            }

            return new CartItemTeaserData(track, prices, CurrencyManager.GetCurrencySymbol(settings.CurrencyCode), hasStems);
        }

        /// <summary>
        /// Starts the add-to-cart work as a background job. The call is silently dropped if a job
        /// is already running, so a second page arriving mid-add cannot start a duplicate run.
        /// </summary>
        public static void AddTracksToStoreCart()
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                return;
            }

            // DoAddTracksToStoreCart ends by calling CleanupJob itself, which presumably clears
            // the running state checked above.
            BackgroundJobManager.StartJob(DoAddTracksToStoreCart, "");
        }

        public static void ViewCart()
        {
            // Called when a cart tab is clicked.

            List<string> cookies = ContentFetcher.GetCookiesStringList();
            // Both the cookies and the URL depend on the current datasource, so SetStore must have
            // run first.
            string url = _datasource.GetViewCartURL();
            LogWriter.Debug("Viewing Cart URL[" + url + "] Cookies["+ cookies.Count +"]");

            // The cookies the fetcher collected from direct requests go to the browser before
            // navigation, so the cart page can see items that were added outside the browser.
            SendCookiesToBrowser(cookies);
            SendURLToBrowser(url, null, null);
        }

        public static string GetViewCartURL()
        {
            return _datasource.GetViewCartURL();
        }

        public static string BuildStoreHeaderContent(string storeName, List<DLL_Track> tracks)
        {
            // Called by the SollavanCart tab when it creates headers for each
            // store tab page.

            TrackDatasource storeDatasource = _sollavanApp.GetDatasourceManager().GetRegisteredDatasourceByName(storeName);
            // An unknown store name gives an empty header. A known store with tracks gives its
            // label, " - average price " and the formatted average; with no tracks, the label
            // alone.
            if (storeDatasource != null)
            {
                string header;
                string storeLabel = storeDatasource.GetLabel();                

                if (tracks.Count > 0)
                {
                    header = storeLabel + " - average price " + GetAverageAccuratePriceString(storeDatasource, tracks);
                }
                else
                {
                    header = storeLabel;
                }

                return header;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Removes tracks one at a time through the application. The second argument is passed as
        /// true for every track.
        /// </summary>
        public static void RemoveTracksFromShortlist(List<DLL_Track> tracks)
        {
            foreach (DLL_Track track in tracks)
            {
                _sollavanApp.DoRemoveTrackFromShortlist(track, true);                
            }            
        }

        /// <summary>
        /// Turns the average into display text: a positive value becomes the currency symbol
        /// followed by two decimals with culture group separators (1234.5 shows as 1,234.50 in an
        /// English culture), exactly zero becomes "Free", and a negative value becomes an empty
        /// string.
        /// </summary>
        private static string GetAverageAccuratePriceString(TrackDatasource datasource, ICollection<DLL_Track> tracks)
        {
            double sum = GetAverageAccuratePrice(datasource, tracks);

        
            if (sum > 0)
            {
                return CurrencyManager.GetCurrencySymbol(_sollavanApp.GetApplicationSettings().CurrencyCode) + String.Format("{0:N2}", sum);
            }
            else if (sum.Equals(0))
            {
                return "Free";
            }

            return "";
        }

        /// <summary>
        /// Adds up each track's accurate price at the store, leaving out values of 999999 or more.
        /// It divides by the full track count, so a skipped track counts as zero: prices 1.00, 2.00
        /// and one skipped give 3.00 / 3 = 1.00.
        /// </summary>
        internal static double GetAverageAccuratePrice(TrackDatasource datasource, ICollection<DLL_Track> tracks)
        {
            double runningTotal = 0;

            foreach (DLL_Track track in tracks)
            {
                DLL_TrackPrice priceToUse = GetBasePriceFromNamedStore(datasource.GetName(), track);
                double accuratePrice = datasource.BuildAccuratePrice(priceToUse, _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless, _sollavanApp.GetApplicationSettings().CurrencyCode);

                if (accuratePrice < 999999)
                {
                    runningTotal += accuratePrice;
                }
            }

            // A zero total returns 0 without dividing, which also covers an empty track collection
            // and avoids dividing by zero.
            if (runningTotal > 0)
            {
                return runningTotal / tracks.Count;
            }
            else
            {
                return 0;
            }
        }

        #endregion

        #region Private methods 

        /// <summary>
        /// Returns the first price from the store in the preferred format, or null when there is
        /// none. The null is passed straight on to BuildAccuratePrice by the average calculation.
        /// </summary>
        private static DLL_TrackPrice GetBasePriceFromNamedStore(string storeName, DLL_Track track)
        {
            foreach (DLL_TrackPrice price in track.Prices)
            {
                if (price.Source.Equals(storeName) && Utils.TrackFormatMatches(price.Format, _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless, true))
                {
                    return price;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets a ReqId query parameter to a new random 20-character string, so no two stamped URLs
        /// are the same.
        /// </summary>
        private static string StampUrl(string url)
        {
            URLStructure urlStructure = Utils.GetStructureFromURL(url);
            urlStructure.UpdateParameter("ReqId", Utils.RandomString(20));
            return urlStructure.GetUrl();
        }

        //Send modify events
        private static void SendMessageToUI(string message)
        {
            // With no subscriber the status text is simply dropped.
            if (ShowMessage != null)
            {
                ShowMessage(message);
            }
        }

        /// <summary>
        /// The single place where the stage changes, so every transition appears in the debug log.
        /// </summary>
        private static void SetBuyStage(BuyStage stage)
        {
            _buyStage = stage;
            LogWriter.Debug("Set BuyStage to [" + stage + "]");
        }

        /// <summary>
        /// Keeps only datasources that report they can purchase, as name and label pairs in the
        /// order the application returns them. The list is rebuilt on every call.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetAllBuyCapableDatasourceNamesLabels() {
            List<KeyValuePair<string, string>> nameLabelList = new List<KeyValuePair<string, string>>();
            List<TrackDatasource> datasources = _sollavanApp.GetAllDatasources();

            foreach (TrackDatasource d in datasources)
            {
                if (d.CanPurchase())
                {
                    nameLabelList.Add(new KeyValuePair<string, string>(d.GetName(), d.GetLabel()));
                }
            }

            return nameLabelList;
        }

        /// <summary>
        /// A track qualifies only when its overall cheapest accurate price, in the preferred format
        /// and currency, comes from this source and carries a catalogue number. A null cheapest
        /// price skips the track.
        /// </summary>
        private static List<DLL_Track> GetCheapestTracksFromNamedDatasource(string name)
        {
            List<DLL_Track> tracks = new List<DLL_Track>();

            bool losslessFormat = _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless;
            string currencyCode = _sollavanApp.GetApplicationSettings().CurrencyCode;

            List<DLL_Track> shortlist = _sollavanApp.GetShortlistArray();

            //Get tracks and prices for that source
            foreach (DLL_Track track in shortlist)
            {
                DLL_TrackPrice wasCheapestPrice = _sollavanApp.GetDatasourceManager().GetCheapestAccuratePrice(track, losslessFormat, currencyCode, true);
                if (wasCheapestPrice != null && wasCheapestPrice.Source.Equals(name) && !string.IsNullOrEmpty(wasCheapestPrice.CatNumber))
                {
                    tracks.Add(track);
                }
            }
            return tracks;
        }

        /// <summary>
        /// A track qualifies if any one of its prices is from this source, in the preferred format
        /// and with a catalogue number; the break keeps each track from being added more than once.
        /// </summary>
        private static List<DLL_Track> GetAvailableTracksFromNamedDatasource(string name)
        {
            List<DLL_Track> tracks = new List<DLL_Track>();
            bool losslessFormat = _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless;

            List<DLL_Track> shortlist = _sollavanApp.GetShortlistArray();

            foreach (DLL_Track track in shortlist)
            {
                foreach (DLL_TrackPrice price in track.Prices)
                {
                    if (price.Source.Equals(name) && Utils.TrackFormatMatches(price.Format, losslessFormat, true) && !string.IsNullOrEmpty(price.CatNumber))
                    {
                        tracks.Add(track);
                        break;
                    }
                }
            }

            return tracks;
        }

        private static void SendURLToBrowser(string url, string postData, string customHeaders)
        {
            // Nothing happens without a NavigateBrowser subscriber, not even the header setup or
            // the URL stamping.
            if (ShoppingCartHelper.NavigateBrowser != null)
            {
                //HACK - This is needed because sometimes the client wants to send additional headers to the server e.g. X-CSRF-Token which can't be done in a WebBrowser control
                TreatRequest();

                //For sending URL
                if (!_datasource.SupressStampingViewCartURL)
                {                
                    // Stamping applies to every URL sent through here, including add-to-cart URLs,
                    // not only the view-cart URL.
                    url = StampUrl(url);
                }                
                
                ShoppingCartHelper.NavigateBrowser(url, postData, customHeaders);
            }
        }

        private static void SendCookiesToBrowser(List<string> cookieStringList)
        {
            if (ShoppingCartHelper.ModifyBrowser != null)
            { 
                // An empty cookie list raises no event, so the browser keeps whatever cookies it
                // already had.
                if (cookieStringList.Count > 0)
                {
                    LogWriter.Debug("Sending ModifyCookiesEvent to browser [" + cookieStringList.Count + " cookies]");
                    ShoppingCartHelper.ModifyBrowser(BrowserModifyType.Cookies, cookieStringList);                
                }
                else
                {
                    LogWriter.Debug("No cookies to send to browser");
                }
            }
        }

        /// <summary>
        /// Returns the value of the first cookie named "_csrf_token" in the stored cookie string,
        /// or null when there is none. The name match is exact and case-sensitive.
        /// </summary>
        public static string GetCsrfToken()
        {
            List<Cookie> cookieList = Utils.CreateCookieListFromString(_cookies);

            foreach (Cookie dc in cookieList)
            {
                if (dc.Name.Equals("_csrf_token"))
                {
                    return dc.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads all four settings from the current datasource, so it needs SetStore first. Each
        /// one is applied only when it is present.
        /// </summary>
        private static void TreatRequest()
        {
            if (_datasource.AddToCartCustomHeaders != null)
            {
                foreach (string header in _datasource.AddToCartCustomHeaders)
                {      
                    //ADD CUSTOM HEADERS
                    string[] parts = header.Split(':');
                    // Headers are written as "Key:Value" and split on every colon, so a value that
                    // itself contains a colon is skipped. Nothing is trimmed, so "X-Foo: bar" is
                    // sent with the value " bar".
                    if (parts.Length == 2)
                    {
                        string key = parts[0];
                        string value = parts[1];

                        // Because the fetcher is shared, each request adds these headers again on
                        // top of whatever earlier requests left on it.
                        ContentFetcher.AddCustomHeader(key, value);
                        LogWriter.Debug(String.Format("Added CustomHeader Key[{0}] Value[{1}]", key, value));
                    }
                }
            }

            //REFERER
            if (!string.IsNullOrEmpty(_datasource.AddToCartReferer))
            { 
                ContentFetcher.SetReferer(_datasource.AddToCartReferer);
                LogWriter.Debug(String.Format("Added Referer[{0}]", _datasource.AddToCartReferer));
            }

            //CONTENT TYPE
            if (!string.IsNullOrEmpty(_datasource.CartPostContentType))
            { 
                ContentFetcher.SetContentType(_datasource.CartPostContentType);
                LogWriter.Debug(String.Format("Added ContentType[{0}]", _datasource.CartPostContentType));
            }

            //CLIENT ACCEPTS
            if (!string.IsNullOrEmpty(_datasource.AddToCartClientAccepts))
            { 
                ContentFetcher.SetClientAccepts(_datasource.AddToCartClientAccepts);
                LogWriter.Debug(String.Format("Added ClientAccepts[{0}]", _datasource.AddToCartClientAccepts));
            }
        }

        

        /// <summary>
        /// Adds to the cart over HTTP without the browser. It replays the cookies received through
        /// SetCookiesAndDomain, with each cookie's domain replaced by the stored domain, then
        /// applies the datasource's headers.
        /// </summary>
        private static void SendURLWithoutBrowser(string url)
        {
            LogWriter.Debug("Sending URL using WebClient URL[" + url + "]");

            //COOKIES
            List<Cookie> cookieList = Utils.CreateCookieListFromString(_cookies);

            foreach (Cookie dc in cookieList)
            {
                dc.Domain = _domain;

                LogWriter.Debug("Adding Cookie to WebClient Name[" + dc.Name + "]");
                ContentFetcher.AddCookie(dc);

                // The CSRF cookie is also sent as an X-CSRFToken header, which stores of this kind
                // check alongside the cookie.
                if (dc.Name.Equals("_csrf_token"))
                {                    
                    ContentFetcher.AddCustomHeader("X-CSRFToken", dc.Value);
                    LogWriter.Debug("Added X-CSRFToken header");
                    
                }
            }

            // Called after the cookies are added, so the datasource's own headers are applied
            // last.
            TreatRequest();

            //UPDATE DATA
            try
            {
                if (_datasource.AddToCartIsPost)
                {
                    LogWriter.Debug("Adding to cart [POST] URL[" + url + "]");

                    ContentFetcher.SetConnection("keep-alive");
                    URLStructure uriParts = new URLStructure(url);
                    string postData = uriParts.GetQueryString();

                    ContentFetcher.PostContent(uriParts.GetBaseUrl(), postData);
                    LogWriter.Debug("Got Response Cookies[" + ContentFetcher.GetCookiesStringList().Count + "]");
                }
                else
                {
                    LogWriter.Debug("Adding to cart [GET] URL[" + url + "]");
                    ContentFetcher.GetContent(url);
                    LogWriter.Debug("Got Response Cookies[" + ContentFetcher.GetCookiesStringList().Count + "]");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so one failed request does not stop the
                // remaining tracks or the rest of the flow.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed adding to cart [" + url + "]"));
            }
        }

        /// <summary>
        /// Body of the background job. It adds tracks in one request or one per track, records new
        /// add actions per store, moves to TracksAdded, opens the cart view and releases the job.
        /// It reads _tracks, _storeName and _datasource at the time it runs.
        /// </summary>
        private static void DoAddTracksToStoreCart()
        {
            LogWriter.Debug(String.Format("Adding [{0}] tracks to store cart", _tracks.Count));
            SetBuyStage(BuyStage.AddingTracks);

            // Multi-item stores take every track in one URL built by the datasource from the
            // format preference.
            if (_datasource.CartIsMultiItemCapable)
            {
                // All tracks are sent as a single string of parameters
                
                string url = _datasource.GetAddTracksToCartURL(_tracks, _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless);
                LogWriter.Debug(String.Format("MultiItemCapableCart AddToCartURL[{0}]", url));

                // When the store expects a POST, the query part of the URL is extracted as the
                // post data for the browser.
                string tempData = null;
                if (_datasource.AddToCartIsPost)
                {
                    tempData = new URLStructure(url).GetQueryString();
                }
                
                // Browser mode only asks the browser to navigate and shows no completion message
                // here. Direct mode sends the request and reports the tracks as added right away.
                if (_datasource.AddToCartInBrowser)
                {
                    SendURLToBrowser(url, tempData, StringHelper.StringListToString(_datasource.AddToCartCustomHeaders, "\r\n"));
                }
                else
                {
                    SendURLWithoutBrowser(url);

                    SendMessageToUI("Tracks added, complete your purchase here or in your browser");
                }
            }

            // A separate check rather than an else, but it is the exact opposite of the branch
            // above, so only one of the two paths runs.
            if (!_datasource.CartIsMultiItemCapable)
            {
                LogWriter.Debug("Cart NOT MultiItemCapable");
                
                foreach (DLL_Track track in _tracks)
                {
                    LogWriter.Debug(String.Format("Adding Track[{0}:{1}] to cart", track.Artist, track.Title));

                    string url = _datasource.GetAddTrackToCartURL(track, _sollavanApp.GetApplicationSettings().bPreferredFormatIsLossless);

                    // A null URL means that track is skipped with no message, but the half-second
                    // pause still follows.
                    if (url != null)
                    {
                        SendMessageToUI("Adding " + track.Title);

                        if (_datasource.AddToCartInBrowser)
                        {
                            string tempData = null;
                            if (_datasource.AddToCartIsPost)
                            {
                                tempData = new URLStructure(url).GetQueryString();
                            }

                            LogWriter.Debug(String.Format("Sending Inside Browser URL[{0}]", url));
                            SendURLToBrowser(url, tempData, StringHelper.StringListToString(_datasource.AddToCartCustomHeaders, "\r\n"));
                        }
                        else
                        {
                            LogWriter.Debug(String.Format("Sending Outside Browser URL[{0}]", url));
                            SendURLWithoutBrowser(url);
                        }
                    }

                    // Pauses half a second after every track, so ten tracks take at least five
                    // seconds before the cart is shown.
                    Thread.Sleep(500);
                }

                SendMessageToUI("Tracks added, complete your purchase here or in your browser");
            }


            //Save the new application action for the addition of urls to cart
            //get a list of tracks we've already recorded an 'add to cart' action for before
            List<DLL_Track> tracksToAdd = new List<DLL_Track>();
            // The store's entry is created on first use, so the lookup below always finds a list.
            // Tracks are compared with List.Contains.
            foreach (DLL_Track track in _tracks)
            {                
                //Check if we've processed this store and list of tracks before
                if (!_addedTracks.ContainsKey(_storeName))
                {
                    _addedTracks.Add(_storeName, new List<DLL_Track>());
                }

                if (!_addedTracks[_storeName].Contains(track))
                {
                    //Store and track combination doesn't exist, add the track to the new tracks list to record an action later
                    tracksToAdd.Add(track);
                }
            }

            // Records actions only for tracks new to this store and then remembers them, so a
            // second add of the same tracks to the same store saves nothing.
            if (tracksToAdd.Count > 0)
            {
                ActionManager.SaveAddToStoreCartActions(_storeName, tracksToAdd);
                _addedTracks[_storeName].AddRange(tracksToAdd);
            }
                        
            // Set before ViewCart so that the cart page loading in the browser falls outside the
            // stages ProcessBrowserResponse reacts to.
            SetBuyStage(BuyStage.TracksAdded);
            // Shows the cart after every add, whether the tracks went through the browser or
            // through direct requests.
            ViewCart();

            //Do task stuff
            BackgroundJobManager.CleanupJob();
        }
        

        #endregion
    }
}
