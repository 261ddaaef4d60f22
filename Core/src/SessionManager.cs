/*
 * Hands out a session key per source key, keeping one Session for each source in a static
 * dictionary that creates an entry on first request. A Session keeps its key while it is read at
 * least once every ten minutes. A read after that window fetches a fresh key by loading a web page
 * and cutting out the text between a start and an end marker. Each read that returns a non-null
 * key restarts the window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    public class SessionManager
    {
        public const string SessionKeyMarker = "__SESSION-KEY__";

        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Static and shared by every caller, and nothing here removes entries, so each distinct
        /// source key keeps its Session for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Session> ManagedSessions = new Dictionary<string, Session>();

        public static string GetSessionKey(string sourceKey)
        {
            if (ManagedSessions.ContainsKey(sourceKey))
            {
                return ManagedSessions[sourceKey].Key;
            }

            // Dynamically add new entries (if needed)
            ManagedSessions.Add(sourceKey, new Session());
            return ManagedSessions[sourceKey].Key;
        }
    }

    public class Session
    {
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private string _key;
        private DateTime _lastAccessed;

        private const int SessionLifetimeInSeconds = 600;

        public string Key
        {
            get
            {
                // A new Session has _lastAccessed at its default value, so its first read always
                // fetches a key.
                if (!SessionIsAlive())
                {
                    LogWriter.Debug("Session no longer active");
                    _key = GetFreshSessionKey();
                }

                // When the fetch fails the key is null and the timestamp is not moved, so the next
                // read tries again.
                if(_key != null)
                    _lastAccessed = DateTime.Now;

                LogWriter.Debug("Returning session id [" + StringHelper.SafeDumpString(_key) + "]");
                return _key;
            }
        }

        public DateTime LastAccessed
        {
            get { return _lastAccessed; }
        }

        public bool SessionIsAlive()
        {
            return _lastAccessed.AddSeconds(SessionLifetimeInSeconds) >= DateTime.Now;
        }

        private string GetFreshSessionKey()
        {
            LogWriter.Debug("Getting fresh session key");
            ContentFetcher cf = new ContentFetcher();
            string content = cf.GetContent(@"http://www.dance-tunes.com/");
            if (content != null && !content.Equals(""))
            {
                // Start marker
                int i1 = content.IndexOf(@"3E%3Csessie%3E", StringComparison.Ordinal);
                if (i1 > -1)
                {
                    // 14 is the start marker's length, so tmp begins right after the marker.
                    string tmp = content.Substring(i1 + 14);

                    // End marker
                    int i2 = tmp.IndexOf(@"%3C%2Fsessie%3E", StringComparison.Ordinal);
                    if (i2 > -1)
                    {
                        string sessionKey = tmp.Substring(0, i2);
                        if (!sessionKey.Equals(""))
                        {
                            LogWriter.Debug("Got fresh session id [" + sessionKey + "]");
                            return sessionKey;
                        }
                    }
                }
            }

            return null;
        }
    }
}
