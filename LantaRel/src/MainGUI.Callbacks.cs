/*
 * Holds the parts of MainGUI that carry no per-instance state: the auto-sync status bitmaps, a set
 * of private delegate types and two hotkey enums. The bitmaps are read from the project resources
 * once, when the type is initialised, and every MainGUI instance shares them. Each delegate type
 * mirrors the signature of a form update, carrying tracks, track lists, counts, messages or job
 * results. Such a signature lets a method be wrapped in a delegate and passed to Control.Invoke
 * from a thread that does not own the form.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using AxWMPLib;
using Core;
using LantaRel.Properties;

namespace LantaRel
{
    public partial class MainGUI : Form
    {
        #region Autosync images

        /// <summary>
        /// Static readonly, so each image is a single Bitmap object that every use shares;
        /// disposing it in one place would affect all others.
        /// </summary>
        private static readonly Bitmap AutoSyncActiveImage = Resources.autosync_active;
        private static readonly Bitmap AutoSyncInProgressImage = Resources.autosync_inprogress;
        private static readonly Bitmap AutoSyncLocalChangesImage = Resources.autosync_local_changes;
        #endregion

        #region Cross-thread callbacks

        /// <summary>
        /// Each type must match the signature of the method it wraps. When it is called through
        /// Control.Invoke with an object array, a wrong argument count or type fails only at run
        /// time.
        /// </summary>
        private delegate void AddTrackToShortlistGUICallback(DLL_Track trackToAdd);
        private delegate void AddTracksToPlaylistCallback(List<DLL_Track> tracksToAdd);
        private delegate void AddTracksToPlaylistGUICallback(List<DLL_Track> tracksToAdd);
        private delegate void AlignPlaylistColumnsToFitCallback();
        private delegate void AlignShortlistColumnsToFitCallback();
        private delegate void ApplicationControllerPreloadsChangedEventCallback();
        private delegate void ApplicationControllerTrackListClearedEventCallback(ApplicationLogic l, TrackListType type);
        private delegate void ApplicationControllerTrackUpdatedEventCallback(DLL_Track track, TrackListType list);
        private delegate void ClearPlaylistGUICallback();
        private delegate void ClearShortlistGUICallback();
        private delegate void HandleApplicationControllerPlaylistChangedEventCallback();
        private delegate void HandleAutoSyncLocalQueueChangedCallback(int count);
        private delegate void HandleAutoSyncPollFinishedEventCallback();
        private delegate void HandleAutoSyncPollStartedEventCallback();
        /// <summary>
        /// One of three types here that return a value, the others being the two bool focus checks.
        /// Control.Invoke returns the delegate's result as an object, so the calling thread can
        /// get, for example, the MessageResult of a question box. The parameters match
        /// GUIHelper.ShowMessageAndGetResponse.
        /// </summary>
        private delegate MessageResult HandleGUIMessageCallback(string title, string message, MessageType messageType, MessageButtons messageButtons);
        private delegate void HandleGUINotificationMessageCallback(NotificationMessage messageType, string message);
        private delegate void HandleOpenDialogEventCallback(Core.WebDialog.WebDialogSpec webDialogSpec);
        private delegate bool PlaylistIsFocussedCallback();
        private delegate void RebuildGUIPlaylistCallback();
        private delegate void RebuildGUIShortlistCallback();
        private delegate void ReportMessagesToReadCallback(bool initialMessageLoad, int messageCount);
        private delegate void SetJobLabelCallback(string text);
        private delegate void SetProgressBarMaximumCallback(int newValue);
        private delegate bool ShortlistIsFocussedCallback();
        private delegate void ShowCancelJobButtonCallback(bool show);
        private delegate void UpdateAccountConnectionLabelsCallback();
        private delegate void UpdateAutoSyncImageButtonStateCallback();
        private delegate void UpdateAutoSyncLocalChangesImageBoxCallback(bool areLocalChanges);
        private delegate void UpdateGUIForApplicationExitCallback();
        private delegate void UpdateGUIForPlaylistTrackRemovedCallback(DLL_Track trackRemoved);
        private delegate void UpdateGUIForPlaylistTracksRemovedCallback(List<DLL_Track> tracksRemoved);
        private delegate void UpdateGUIForShortlistTrackRemovedCallback(DLL_Track trackRemoved);
        private delegate void UpdateGUIForTrackLikedCallback(DLL_Track trackLiked);
        private delegate void UpdatePlaylistGUICallback();
        private delegate void UpdatePreloadMenuItemStatusCallback();
        private delegate void UpdateProgressBarCallback(int newValue);
        private delegate void UpdateProgressBarColourCallback(JobActionResult actionResult);
        private delegate void UpdateShortlistGUICallback();
        private delegate void UpdateTabHeadingsCallback();
        private delegate void UpdateTrackListGUIControlsCallback();

        #endregion

        #region Handle hotkeys

        /// <summary>
        /// The values are distinct powers of two, so modifiers combine with bitwise OR and are
        /// tested with AND. For example, Control | Shift = 6, and 6 &amp; Alt = 0 shows that Alt is
        /// not included. None = 0 stands for no modifier.
        /// </summary>
        internal enum KeyModifier
        {
            None = 0,
            Alt = 1,
            Control = 2,
            Shift = 4,
            WinKey = 8
        }

        /// <summary>
        /// No explicit values, so members are numbered 0 to 5 in declaration order, with Next = 0
        /// and ToggleFastListen = 5. Inserting or reordering members changes the number behind each
        /// name.
        /// </summary>
        public enum HotKeys
        {
            Next,
            NextArtist,
            Previous,
            Skip, //not part of isLocalHotKeyFocussed
            AddToShortlist,
            ToggleFastListen
        }

        #endregion
    }
}
