/*
 * Runs backend client calls against a local HTTP server whose handler lambda decides each reply,
 * checking both what the client sends and how it reads the answer. Each test points the static
 * ApiUtils.RestServiceRootSecureUrl at that server. The class saves the original value when it is
 * built and puts it back in Dispose, and xUnit builds a new instance for each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Xunit;
using Action = APICommon.ActionTracking.Action;

namespace Tests.APICommon
{
    [Collection("App")]
    public class BackendClientTests : IDisposable
    {
        private readonly string _root = ApiUtils.RestServiceRootSecureUrl;

        public void Dispose()
        {
            ApiUtils.RestServiceRootSecureUrl = _root;
        }

        [Fact]
        public void AutoSyncPushSendsTheActionsAndReturnsTheIdsTheServerKept()
        {
            SollavanAutoSyncPushData received = null;
            string method = null;
            // The handler records the request line and the decoded body, then answers 200 with the
            // IDs of every action it received, so the returned list should match what was sent.
            using (var server = new LoopbackServer((m, path, body) =>
            {
                method = m + " " + path;
                received = SerializerHelper.DeserializeFromXml<SollavanAutoSyncPushData>(body);
                return Tuple.Create(200, SerializerHelper.SerializeToXml(received.Actions.Select(a => a.ID).ToList()));
            }))
            {
                ApiUtils.RestServiceRootSecureUrl = server.Root;
                var track = new DLL_Track("Title", "Artist", "Label") { PreloadedPreviewURL = "/home/me/preview.mp3" };
                var action = new ActionAddToShortlist(track) { ID = 42 };
                // Stripping runs before the push. The assertions below check that the local
                // preview path is gone from what the server decoded, while the artist is kept.
                ApiUtils.StripUnnecessaryDataFromTrackObjectInAction(action);

                List<long> kept = AutoSyncCommunicationManager.PushActions("app-1", 7, new List<Action> { action });

                Assert.Equal("POST /AutoSync", method);
                Assert.Equal(new List<long> { 42 }, kept);
                Assert.Equal(7, received.ProfileID);
                var sentTrack = (DLL_Track)received.Actions[0].Data;
                Assert.Equal("Artist", sentTrack.Artist);
                Assert.Null(sentTrack.PreloadedPreviewURL);
            }
        }

        [Fact]
        public void StoreConfigRequestThatFailsGivesAnEmptyList()
        {
            // A 500 reply makes the request fail, and the manager is expected to return an empty,
            // non-null list rather than throw.
            using (var server = new LoopbackServer((m, path, body) => Tuple.Create(500, "down")))
            {
                ApiUtils.RestServiceRootSecureUrl = server.Root;
                var info = new LocalTrackDatasourceConfigInfo { ConfigVersions = new SerializableDictionary<string, long> { { "Beatport", 13 } } };

                var configs = TrackDatasourceConfigManager.GetNewTrackDatasourceConfigurations(info);

                Assert.NotNull(configs);
                Assert.Empty(configs);
            }
        }
    }
}
