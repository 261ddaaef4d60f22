// Stand-in for the program's backend (not the real server): answers the client's REST calls
// (ApiUtils, AutoSync, TrackDatasourceConfig, Login, reports, carts, update check) from what it
// has been sent, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using APICommon;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using APICommon.Common;
using APICommon.InAppMessaging;
using APICommon.Login;
using APICommon.TrackDatasourceConfig;
using Action = APICommon.ActionTracking.Action;
using ApplicationProfile = DaldaTec.ApplicationProfile;

namespace StubServer.Backend
{
    /// <summary>
    /// The program's own backend. Requests are handled one at a time, so the state needs no locks.
    /// </summary>
    public class BackendRole : IRole
    {
        private readonly string _configsFolder;
        private readonly string _dataFolder;
        private string _latestVersion;
        private readonly string _packageFile;
        private byte[] _package;

        private readonly Dictionary<string, ApplicationProfile> _profiles = new Dictionary<string, ApplicationProfile>();
        private readonly List<ReceivedAction> _profileActions = new List<ReceivedAction>();
        private readonly List<SyncAction> _syncActions = new List<SyncAction>();
        private long _nextSyncActionId = 1;
        private readonly List<Shortlisting> _shortlistings = new List<Shortlisting>();
        private readonly Dictionary<string, int> _instanceProfiles = new Dictionary<string, int>();
        private readonly Dictionary<string, FacebookAccount> _facebookAccounts = new Dictionary<string, FacebookAccount>();
        private int _nextProfileId = 1;
        private readonly List<InAppMessage> _messages = new List<InAppMessage>();
        private readonly Dictionary<string, HashSet<string>> _readMessages = new Dictionary<string, HashSet<string>>();
        private readonly List<Report> _reports = new List<Report>();
        private readonly List<ReceivedCart> _carts = new List<ReceivedCart>();

        public BackendRole(string configsFolder, string dataFolder, string latestVersion, string packageFile)
        {
            _configsFolder = configsFolder;
            _dataFolder = dataFolder;
            _latestVersion = latestVersion;
            _packageFile = packageFile;
        }

        public string[] Prefixes
        {
            get
            {
                return new[]
                {
                    "/AutoSync", "/TrackDatasourceConfig", "/ApplicationProfile", "/Tracks/", "/DJCharts",
                    "/UserShortlisted", "/Login/", "/ApplicationReport", "/CartData", "/software/", "/admin/"
                };
            }
        }

        public bool Handle(HttpListenerContext context, string path)
        {
            string route = context.Request.HttpMethod + " " + path.TrimEnd('/');
            switch (route)
            {
                case "POST /AutoSync": PushActions(context); return true;
                case "PUT /AutoSync": PullActions(context); return true;
                case "DELETE /AutoSync": MarkActionsConsumed(context); return true;
                case "POST /TrackDatasourceConfig": NewTrackDatasourceConfigs(context); return true;
                case "POST /ApplicationProfile": UpdateApplicationProfile(context); return true;
                case "GET /Tracks/Popular": PopularTracks(context); return true;
                case "GET /Tracks/Chart": ChartTracks(context); return true;
                case "GET /DJCharts": DJCharts(context); return true;
                case "GET /UserShortlisted": UserShortlisted(context); return true;
                case "POST /Login/Facebook": LoginWithFacebook(context); return true;
                case "POST /ApplicationReport": ReceiveReport(context); return true;
                case "POST /CartData": ReceiveCart(context); return true;
                case "GET /software/latest.txt": Http.WriteText(context, 200, _latestVersion); return true;
                case "GET /software/Setup.exe": SendPackage(context); return true;
                case "POST /admin/InAppMessage": QueueInAppMessage(context); return true;
                case "POST /admin/software": PublishSoftware(context); return true;
                case "GET /admin/state": Http.WriteText(context, 200, DescribeState()); return true;
                default: return false;
            }
        }

        #region AutoSync

        /// <summary>
        /// Keeps each pushed action for the profile under a new server id (its ID from then on), and
        /// answers the client's own ids of the actions kept: the client marks those local actions
        /// consumed.
        /// </summary>
        private void PushActions(HttpListenerContext context)
        {
            var push = Http.ReadXml<SollavanAutoSyncPushData>(context);
            RememberInstanceProfile(push.ApplicationInstanceID, push.ProfileID);
            var kept = new List<long>();
            foreach (Action action in push.Actions ?? new List<Action>())
            {
                if (action == null) continue;
                kept.Add(action.ID);
                action.ID = _nextSyncActionId++;
                _syncActions.Add(new SyncAction { ProfileId = push.ProfileID, FromInstance = push.ApplicationInstanceID, Action = action });
                RecordShortlisting(push.ApplicationInstanceID, action);
            }
            Http.WriteXml(context, kept);
        }

        /// <summary>
        /// The profile's actions pushed by its other instances that this instance has not consumed,
        /// oldest first, each carrying its server id.
        /// </summary>
        private void PullActions(HttpListenerContext context)
        {
            var pull = Http.ReadXml<SollavanAutoSyncPullData>(context);
            RememberInstanceProfile(pull.ApplicationInstanceID, pull.ProfileID);
            var actions = new List<Action>();
            foreach (SyncAction stored in _syncActions)
            {
                if (stored.ProfileId == pull.ProfileID && stored.FromInstance != pull.ApplicationInstanceID && !stored.ConsumedBy.Contains(pull.ApplicationInstanceID))
                {
                    actions.Add(stored.Action);
                }
            }
            Http.WriteXml(context, actions);
        }

        private void MarkActionsConsumed(HttpListenerContext context)
        {
            var consumed = Http.ReadXml<SollavanAutoSyncMarkConsumedData>(context);
            var ids = new HashSet<long>(consumed.ActionIds ?? new List<long>());
            foreach (SyncAction stored in _syncActions)
            {
                if (stored.ProfileId == consumed.ProfileID && ids.Contains(stored.Action.ID))
                {
                    stored.ConsumedBy.Add(consumed.ApplicationInstanceID);
                }
            }
            Http.WriteXml(context, true);
        }

        #endregion

        #region Configs, instances, profiles, login

        /// <summary>
        /// Written in a config file where its URLs name this server; answered as this server's own
        /// address, so the stores of the store role are reached at whatever port it listens on.
        /// </summary>
        public const string StoreHostToken = "__STUBSERVER__";

        /// <summary>
        /// The store configurations in the configs folder that are newer than the client's copy (a
        /// store the client did not list counts as version 0) and that its version can run. The
        /// config's __STUBSERVER__ becomes this server's address.
        /// </summary>
        private void NewTrackDatasourceConfigs(HttpListenerContext context)
        {
            var local = Http.ReadXml<LocalTrackDatasourceConfigInfo>(context);
            var newer = new List<TrackDatasourceConfig>();
            if (!string.IsNullOrEmpty(_configsFolder) && Directory.Exists(_configsFolder))
            {
                Version clientVersion;
                Version.TryParse(local.ApplicationVersion ?? "", out clientVersion);
                foreach (string file in Directory.GetFiles(_configsFolder, "*.xml").OrderBy(f => f))
                {
                    TrackDatasourceConfig config;
                    try
                    {
                        config = SerializerHelper.DeserializeFromXml<TrackDatasourceConfig>(File.ReadAllText(file).Replace(StoreHostToken, "http://" + context.Request.Url.Authority));
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Skipping unreadable config [" + file + "]: " + e.Message);
                        continue;
                    }
                    long localVersion = 0;
                    if (local.ConfigVersions != null && config.Name != null) local.ConfigVersions.TryGetValue(config.Name, out localVersion);
                    Version required;
                    bool runnable = clientVersion == null || !Version.TryParse(config.CodeVersionRequired ?? "", out required) || required <= clientVersion;
                    if (config.ConfigurationVersion > localVersion && runnable)
                    {
                        newer.Add(config);
                    }
                }
            }
            Http.WriteXml(context, newer);
        }

        /// <summary>
        /// Counts the use of the instance, keeps the actions it carries, and answers the profile and
        /// the in-app messages this instance has not read, as a ProfileUpdatePiggybackResponse in
        /// the Message.
        /// </summary>
        private void UpdateApplicationProfile(HttpListenerContext context)
        {
            var sent = Http.ReadXml<ApplicationProfile>(context);
            string instanceId = sent.ApplicationInstanceID;
            if (string.IsNullOrEmpty(instanceId))
            {
                Http.WriteXml(context, new OperationResponse(false, "No ApplicationInstanceID", OperationResponseError.None));
                return;
            }

            ApplicationProfile profile;
            if (!_profiles.TryGetValue(instanceId, out profile))
            {
                profile = new ApplicationProfile { ApplicationInstanceID = instanceId, FirstUsed = DateTime.Now };
                _profiles[instanceId] = profile;
            }
            profile.Platform = sent.Platform;
            profile.Version = sent.Version;
            profile.GeoLocationCode = sent.GeoLocationCode;
            profile.ProfileContext = sent.ProfileContext;
            profile.LastUsed = DateTime.Now;
            profile.NoOfTimesUsed++;
            profile.Actions = new List<Action>();

            foreach (Action action in sent.Actions ?? new List<Action>())
            {
                if (action == null) continue;
                _profileActions.Add(new ReceivedAction { InstanceId = instanceId, Action = action });
                RecordShortlisting(instanceId, action);
                var message = action.Data as InAppMessage;
                if (action is ActionInAppMessageRead && message != null && message.MessageID != null)
                {
                    ReadMessages(instanceId).Add(message.MessageID);
                }
            }

            HashSet<string> read = ReadMessages(instanceId);
            var piggyback = new ProfileUpdatePiggybackResponse
            {
                RemoteAppProfile = profile,
                InAppMessages = _messages.Where(m => !read.Contains(m.MessageID) && (m.DateExpired == default(DateTime) || m.DateExpired > DateTime.Now)).ToList()
            };
            Http.WriteXml(context, new OperationResponse(true, SerializerHelper.SerializeToXml(piggyback), OperationResponseError.None));
        }

        /// <summary>
        /// Each Facebook user keeps one profile id, given on the first login.
        /// </summary>
        private void LoginWithFacebook(HttpListenerContext context)
        {
            var login = Http.ReadXml<FacebookLoginData>(context);
            if (string.IsNullOrEmpty(login.FacebookUserID))
            {
                Http.WriteXml(context, -1);
                return;
            }
            FacebookAccount account;
            if (!_facebookAccounts.TryGetValue(login.FacebookUserID, out account))
            {
                account = new FacebookAccount { ProfileId = _nextProfileId++ };
                _facebookAccounts[login.FacebookUserID] = account;
            }
            account.Name = login.Name;
            account.EmailAddress = login.EmailAddress;
            RememberInstanceProfile(login.ApplicationInstanceID, account.ProfileId);
            Http.WriteXml(context, account.ProfileId);
        }

        #endregion

        #region Popular, charts, shortlisted

        private void PopularTracks(HttpListenerContext context)
        {
            List<string> genres = GenresParameter(context);
            var ranked = _shortlistings
                .Where(s => InGenres(s.Track, genres))
                .GroupBy(s => TrackKey(s.Track))
                .Select(g => new { Count = g.Select(s => s.InstanceId).Distinct().Count(), Latest = g.OrderByDescending(s => s.Date).First() })
                .OrderByDescending(t => t.Count).ThenByDescending(t => t.Latest.Date)
                .Select(t => t.Latest.Track)
                .ToList();
            Http.WriteXml(context, Page(context, ranked));
        }

        /// <summary>
        /// A chart id names its owner (a profile, or an instance with no profile) and the genres it
        /// was listed for; the chart is the owner's shortlisted tracks in those genres, newest first.
        /// </summary>
        private void ChartTracks(HttpListenerContext context)
        {
            string chartId = Http.Query(context, "chartId") ?? "";
            int slash = chartId.IndexOf('/');
            string owner = slash < 0 ? chartId : chartId.Substring(0, slash);
            List<string> genres = slash < 0 ? new List<string>() : SplitGenres(chartId.Substring(slash + 1));
            var tracks = Latest(_shortlistings.Where(s => OwnerKey(s.InstanceId) == owner && InGenres(s.Track, genres)))
                .OrderByDescending(s => s.Date)
                .Select(s => s.Track)
                .ToList();
            Http.WriteXml(context, Page(context, tracks));
        }

        private void DJCharts(HttpListenerContext context)
        {
            List<string> genres = GenresParameter(context);
            var charts = new List<DJChart>();
            foreach (var owner in _shortlistings.Where(s => InGenres(s.Track, genres)).GroupBy(s => OwnerKey(s.InstanceId)))
            {
                var chartGenres = owner.SelectMany(s => s.Track.Genres ?? new List<string>())
                    .Where(g => genres.Count == 0 || genres.Contains(g, StringComparer.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                int trackCount = Latest(owner).Count();
                charts.Add(new DJChart(owner.Key + "/" + string.Join(",", genres), "Shortlist (" + trackCount + " tracks)", OwnerName(owner.Key), owner.Max(s => s.Date), chartGenres));
            }
            Http.WriteXml(context, charts.OrderByDescending(c => c.Date).ToList());
        }

        /// <summary>
        /// The instance's shortlisted tracks that have the field (Artist or PublishingLabel) set,
        /// each once with the date it was last shortlisted.
        /// </summary>
        private void UserShortlisted(HttpListenerContext context)
        {
            string field = Http.Query(context, "field");
            string instanceId = Http.Query(context, "appInstanceId");
            Func<DLL_Track, string> value;
            switch (field)
            {
                case "Artist": value = t => t.Artist; break;
                case "PublishingLabel": value = t => t.PublishingLabel; break;
                default: Http.WriteText(context, 400, "Unknown field [" + field + "]"); return;
            }
            var data = Latest(_shortlistings.Where(s => s.InstanceId == instanceId && !string.IsNullOrWhiteSpace(value(s.Track))))
                .OrderByDescending(s => s.Date)
                .Select(s => new UserShortlistedTrackActionData { DateShortlisted = s.Date, ShortlistedTrack = AnswerCopy(s.Track) })
                .ToList();
            Http.WriteXml(context, data);
        }

        /// <summary>
        /// Shortlist actions, whether from a profile update or an AutoSync push, feed the popular
        /// tracks, charts and shortlisted data.
        /// </summary>
        private void RecordShortlisting(string instanceId, Action action)
        {
            var track = action.Data as DLL_Track;
            if ((action is ActionAddToShortlist || action is ActionSyncAddToShortlist) && track != null)
            {
                _shortlistings.Add(new Shortlisting { InstanceId = instanceId, Track = track, Date = action.Date });
            }
        }

        private GetTracksResponse Page(HttpListenerContext context, List<DLL_Track> tracks)
        {
            int offset, count;
            if (!int.TryParse(Http.Query(context, "offset"), out offset) || offset < 0) offset = 0;
            if (!int.TryParse(Http.Query(context, "count"), out count) || count <= 0) count = ApiUtils.TracksToReturnDuringGet;
            return new GetTracksResponse
            {
                TotalTracks = tracks.Count,
                Offset = offset,
                Tracks = tracks.Skip(offset).Take(count).Select(AnswerCopy).ToList()
            };
        }

        /// <summary>
        /// One entry per track, the latest shortlisting of it.
        /// </summary>
        private static IEnumerable<Shortlisting> Latest(IEnumerable<Shortlisting> shortlistings)
        {
            return shortlistings.GroupBy(s => TrackKey(s.Track)).Select(g => g.OrderByDescending(s => s.Date).First());
        }

        /// <summary>
        /// A track as another computer gets it: its local preview file and listened mark belong to
        /// the computer that sent it.
        /// </summary>
        private static DLL_Track AnswerCopy(DLL_Track track)
        {
            DLL_Track copy = ObjectCopier.CloneViaXml(track);
            copy.PreloadedPreviewURL = null;
            copy.Listened = false;
            return copy;
        }

        private static string TrackKey(DLL_Track track)
        {
            return string.Join("\u001f", new[] { track.Artist, track.Title, track.Remixer, track.PublishingLabel }.Select(v => (v ?? "").Trim().ToLowerInvariant()));
        }

        private static bool InGenres(DLL_Track track, List<string> genres)
        {
            return genres.Count == 0 || (track.Genres != null && track.Genres.Any(g => genres.Contains(g, StringComparer.OrdinalIgnoreCase)));
        }

        private static List<string> GenresParameter(HttpListenerContext context)
        {
            return SplitGenres(Http.Query(context, "genres"));
        }

        private static List<string> SplitGenres(string genres)
        {
            return (genres ?? "").Split(',').Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
        }

        private string OwnerKey(string instanceId)
        {
            int profileId;
            return _instanceProfiles.TryGetValue(instanceId ?? "", out profileId) ? "profile-" + profileId : "instance-" + instanceId;
        }

        private string OwnerName(string ownerKey)
        {
            var account = _facebookAccounts.Values.FirstOrDefault(a => "profile-" + a.ProfileId == ownerKey && !string.IsNullOrEmpty(a.Name));
            if (account != null) return account.Name;
            string id = ownerKey.Substring(ownerKey.IndexOf('-') + 1);
            return "DJ " + (id.Length > 8 ? id.Substring(0, 8) : id);
        }

        private void RememberInstanceProfile(string instanceId, int profileId)
        {
            if (!string.IsNullOrEmpty(instanceId) && profileId > -1)
            {
                _instanceProfiles[instanceId] = profileId;
            }
        }

        #endregion

        #region Reports, carts, update, admin

        /// <summary>
        /// Keeps the report archive: in the data folder when one was given, else in memory.
        /// </summary>
        private void ReceiveReport(HttpListenerContext context)
        {
            byte[] body = Http.ReadBytes(context);
            string name = ReportFileName(context.Request.Headers["Content-Disposition"]);
            var report = new Report { Name = name, Received = DateTime.Now, Size = body.Length };
            if (!string.IsNullOrEmpty(_dataFolder))
            {
                string folder = Path.Combine(_dataFolder, "reports");
                Directory.CreateDirectory(folder);
                report.SavedPath = Path.Combine(folder, report.Received.ToString("yyyyMMddHHmmssfff") + "_" + name);
                File.WriteAllBytes(report.SavedPath, body);
            }
            else
            {
                report.Content = body;
            }
            _reports.Add(report);
            Http.WriteXml(context, new SendCrashReportResult { Successful = true, Message = "Report [" + name + "] received (" + body.Length + " bytes)" });
        }

        private static string ReportFileName(string contentDisposition)
        {
            const string marker = "filename=";
            int at = (contentDisposition ?? "").IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            string name = at < 0 ? "" : contentDisposition.Substring(at + marker.Length).Trim().Trim('"');
            name = Path.GetFileName(name);
            return string.IsNullOrEmpty(name) ? "report.zip" : name;
        }

        private void ReceiveCart(HttpListenerContext context)
        {
            var cart = Http.ReadXml<AddToStoreViaWebsiteCartData>(context);
            _carts.Add(new ReceivedCart { Received = DateTime.Now, Cart = cart });
            int tracks = cart.Tracks == null ? 0 : cart.Tracks.Count;
            Http.WriteXml(context, new SendCrashReportResult { Successful = true, Message = "Cart [" + cart.CartId + "] for [" + cart.StoreKey + "] received with " + tracks + " tracks" });
        }

        private void SendPackage(HttpListenerContext context)
        {
            if (_package != null)
            {
                Http.Write(context, 200, "application/octet-stream", _package);
                return;
            }
            if (string.IsNullOrEmpty(_packageFile) || !File.Exists(_packageFile))
            {
                Http.WriteText(context, 404, "No package");
                return;
            }
            Http.Write(context, 200, "application/octet-stream", File.ReadAllBytes(_packageFile));
        }

        /// <summary>
        /// Publishes a release: latest.txt answers the version in the query from then on, and
        /// Setup.exe the body sent with it (when there is one) instead of the --package file.
        /// </summary>
        private void PublishSoftware(HttpListenerContext context)
        {
            _latestVersion = Http.Query(context, "version") ?? _latestVersion;
            byte[] package = Http.ReadBytes(context);
            if (package.Length > 0) _package = package;
            Http.WriteText(context, 200, "Published version [" + _latestVersion + "]" + (_package != null ? " with a " + _package.Length + " byte package" : ""));
        }

        /// <summary>
        /// Queues a message for every instance; a message without an id gets one.
        /// </summary>
        private void QueueInAppMessage(HttpListenerContext context)
        {
            var message = Http.ReadXml<InAppMessage>(context);
            if (string.IsNullOrEmpty(message.MessageID)) message.MessageID = Guid.NewGuid().ToString();
            if (message.MessageDate == default(DateTime)) message.MessageDate = DateTime.Now;
            _messages.RemoveAll(m => m.MessageID == message.MessageID);
            _messages.Add(message);
            Http.WriteText(context, 200, "Queued in-app message [" + message.MessageID + "]");
        }

        private string DescribeState()
        {
            var text = new StringBuilder();
            text.AppendLine("Application profiles: " + _profiles.Count);
            foreach (ApplicationProfile profile in _profiles.Values)
                text.AppendLine("  " + profile.ApplicationInstanceID + " used " + profile.NoOfTimesUsed + " times, first " + profile.FirstUsed + ", last " + profile.LastUsed + ", " + profile.Platform + " " + profile.Version + " " + profile.GeoLocationCode);
            text.AppendLine("Actions from profile updates: " + _profileActions.Count);
            foreach (var code in _profileActions.GroupBy(a => a.Action.Code))
                text.AppendLine("  " + code.Key + ": " + code.Count());
            text.AppendLine("AutoSync actions: " + _syncActions.Count);
            foreach (SyncAction action in _syncActions)
                text.AppendLine("  #" + action.Action.ID + " profile " + action.ProfileId + " from " + action.FromInstance + " " + action.Action.Code + " consumed by [" + string.Join(", ", action.ConsumedBy) + "]");
            text.AppendLine("Shortlistings: " + _shortlistings.Count);
            text.AppendLine("Facebook logins: " + _facebookAccounts.Count);
            foreach (var account in _facebookAccounts)
                text.AppendLine("  " + account.Key + " -> profile " + account.Value.ProfileId + " " + account.Value.Name);
            text.AppendLine("In-app messages: " + _messages.Count);
            foreach (InAppMessage message in _messages)
                text.AppendLine("  " + message.MessageID + " " + message.MessageURL + " read by [" + string.Join(", ", _readMessages.Where(r => r.Value.Contains(message.MessageID)).Select(r => r.Key)) + "]");
            text.AppendLine("Reports: " + _reports.Count);
            foreach (Report report in _reports)
                text.AppendLine("  " + report.Name + " " + report.Size + " bytes at " + report.Received + (report.SavedPath != null ? " saved " + report.SavedPath : " in memory"));
            text.AppendLine("Carts: " + _carts.Count);
            foreach (ReceivedCart cart in _carts)
                text.AppendLine("  " + cart.Cart.CartId + " app " + cart.Cart.AppId + " store " + cart.Cart.StoreKey + " tracks " + (cart.Cart.Tracks == null ? 0 : cart.Cart.Tracks.Count) + " at " + cart.Received);
            return text.ToString();
        }

        private HashSet<string> ReadMessages(string instanceId)
        {
            HashSet<string> read;
            if (!_readMessages.TryGetValue(instanceId, out read))
            {
                read = new HashSet<string>();
                _readMessages[instanceId] = read;
            }
            return read;
        }

        #endregion

        private class ReceivedAction
        {
            public string InstanceId;
            public Action Action;
        }

        private class SyncAction
        {
            public int ProfileId;
            public string FromInstance;
            public Action Action;
            public readonly HashSet<string> ConsumedBy = new HashSet<string>();
        }

        private class Shortlisting
        {
            public string InstanceId;
            public DLL_Track Track;
            public DateTime Date;
        }

        private class FacebookAccount
        {
            public int ProfileId;
            public string Name;
            public string EmailAddress;
        }

        private class Report
        {
            public string Name;
            public DateTime Received;
            public int Size;
            public string SavedPath;
            public byte[] Content;
        }

        private class ReceivedCart
        {
            public DateTime Received;
            public AddToStoreViaWebsiteCartData Cart;
        }
    }
}
