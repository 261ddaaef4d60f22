/*
 * Keeps an in-memory queue of in-app messages, loaded from and saved through the data access
 * manager, and picks the next one to show. SetupManager must run first, because it sets the
 * platform, the data access manager and the app logic that the other methods use, and loads the
 * saved queue. QueueMessages admits incoming messages that target this platform and version.
 * GetMessage returns the first unread message whose display rule is met. Marking a message read or
 * acted on records the action, drops finished messages and saves, with a dirty flag limiting saves
 * to real changes.
 */
using System;
using System.Collections.Generic;
using Core.ActionTracking;
using APICommon.InAppMessaging;

namespace Core.InAppMessaging
{
    internal static class InAppMessageManager
    {
        /// <summary>
        /// Order matters: GetMessage scans in insertion order, so earlier messages win.
        /// </summary>
        private static readonly List<InAppMessage> MessageQueue = new List<InAppMessage>();
        private static TargetPlatforms _platform;
        private static DataAccessManager _dataAccessManager;
        private static ApplicationLogic _appLogic;
        /// <summary>
        /// Dirty flag; SaveQueue writes only while it is set and then clears it.
        /// </summary>
        private static bool _queueChanged;

        public static void SetupManager(ApplicationLogic appLogic, DataAccessManager dataAccessManager)
        {
            _appLogic = appLogic;
            _dataAccessManager = dataAccessManager;

            // Any identifier outside these five cases throws before the queue is loaded.
            switch (appLogic.EnvironmentSettings.PlatformIdentifier)
            {
                case "WIN":
                    _platform = TargetPlatforms.WindowsDesktop;
                    break;
                case "MAC":
                    _platform = TargetPlatforms.MacDesktop;
                    break;
                case "MAC-AppStore":
                    _platform = TargetPlatforms.AppStoreMacDesktop;
                    break;
                case "iOS":
                    _platform = TargetPlatforms.iOS;
                    break;
                case "ADMIN":
                    _platform = TargetPlatforms.InternalAdmin;
                    break;
                default:
                    throw new Exception(string.Format("Unknown PlatformIdentifier [{0}]", appLogic.EnvironmentSettings.PlatformIdentifier));
            }

            // AddRange appends, so a second SetupManager call adds the loaded messages again on
            // top of those already queued.
            MessageQueue.AddRange(_dataAccessManager.LoadInAppMessageQueue());
            _queueChanged = false;
        }

        public static void MarkMessageRead(string messageID)
        {
            // Every entry with a matching ID is marked, not just the first; with no match the flag
            // stays as it was and cleanup may do nothing.
            foreach (InAppMessage message in MessageQueue)
            {
                if (message.MessageID.Equals(messageID))
                {
                    message.MarkRead();
                    _queueChanged = true;
                    ActionManager.SaveInAppMessageReadAction(message);
                }
            }
            CleanupQueue();
        }

        /// <summary>
        /// Same flow as MarkMessageRead, but the recorded action carries the action taken.
        /// </summary>
        public static void MarkMessageActionTaken(string messageID, string actionTaken)
        {
            foreach (InAppMessage message in MessageQueue)
            {
                if (message.MessageID.Equals(messageID))
                {
                    message.MarkRead();
                    _queueChanged = true;
                    ActionManager.SaveInAppMessageActionTaken(message, actionTaken);
                }
            }
            CleanupQueue();
        }

        private static void CleanupQueue()
        {
            if (_queueChanged)
            {
                List<InAppMessage> finishedMessages = new List<InAppMessage>();
                foreach (InAppMessage message in MessageQueue)
                {
                    // Only messages that expire on read and have a display date set are removed;
                    // other expiration rules keep read messages queued. Removal happens in a
                    // second loop because changing the list inside its own foreach would throw.
                    if (message.ExpirationCriteria.Equals(ExpirationCriterias.Read) && message.DateDisplayed > DateTime.MinValue)
                    {
                        finishedMessages.Add(message);
                    }
                }
                foreach (InAppMessage message in finishedMessages)
                {
                    MessageQueue.Remove(message);
                }
                SaveQueue();
            }
        }

        private static void SaveQueue()
        {
            if (_queueChanged)
            {
                _dataAccessManager.SaveInAppMessageQueue(MessageQueue);
                _queueChanged = false;
            }
        }

        public static void QueueMessages(List<InAppMessage> messages)
        {
            // Set before the loop so the queue is saved even when every message is filtered out.
            _queueChanged = true;
            foreach (InAppMessage message in messages)
            {
                // Contains relies on InAppMessage's equality, which decides what counts as a
                // duplicate.
                if (!MessageQueue.Contains(message) && MessageTargettedForThisPlatform(message) && MessageTargettedForThisVersion(message))
                {
                    MessageQueue.Add(message);
                }
            }
            SaveQueue();
        }

        private static bool MessageTargettedForThisPlatform(InAppMessage message)
        {
            if (message.TargetPlatform.Equals(TargetPlatforms.All)) return true;

            // A Desktop message passes on any of the three desktop platforms; on iOS it falls
            // through to the exact match and fails.
            if (message.TargetPlatform.Equals(TargetPlatforms.Desktop) && (_platform.Equals(TargetPlatforms.MacDesktop) || _platform.Equals(TargetPlatforms.AppStoreMacDesktop) || _platform.Equals(TargetPlatforms.WindowsDesktop))) return true;

            if (message.TargetPlatform.Equals(_platform)) return true;

            return false;
        }

        private static bool MessageTargettedForThisVersion(InAppMessage message)
        {
            // No target version means every version; otherwise target 5 passes on code version 6
            // but not on 4.
            if (message.TargetVersion == null) return true;

            return message.TargetVersion <= ApplicationLogic.GetCodeVersion();
        }

        public static InAppMessage GetMessage()
        {
            // Returning a message does not mark it displayed or read; it stays first until marked.
            foreach (InAppMessage message in MessageQueue)
            {
                if (MessageShouldBeDisplayed(message)) return message;
            }
            return null;
        }

        private static bool MessageShouldBeDisplayed(InAppMessage message)
        {
            if (!message.IsRead())
            {
                switch (message.DisplayCriteria)
                {
                    case DisplayCriterias.Immediate:
                        return true;
                    case DisplayCriterias.Scheduled:
                        if (message.MessageDate <= DateTime.Now)
                        {
                            return true;
                        }
                        break;
                    // A missing remote profile keeps this message hidden, as do 14 uses.
                    case DisplayCriterias.After15Times:
                        if (_appLogic.RemoteAppProfile != null && _appLogic.RemoteAppProfile.NoOfTimesUsed >= 15)
                        {
                            return true;
                        }
                        break;
                }
            }
            return false;
        }
    }
}
