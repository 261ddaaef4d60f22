/*
 * Declares the constants, fields and events of one part of the ApplicationLogic partial class,
 * followed by the EventArgs classes that carry values from core logic to subscribers. The
 * constants and mutable statics fix display text, page addresses, limits and a timer period. The
 * instance fields hold manager references, playback flags and four timers shared across the
 * class's other parts. The argument classes only store values. Two of them add constructor logic:
 * one rejects a blank source string, and one fills -1 defaults when only a source is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Core.AutoSync;
using HtmlAgilityPack;
using log4net;
using SendBird;
using ICSharpCode.SharpZipLib.Zip;
using APICommon;
using APICommon.Common;
using Newtonsoft.Json.Linq;
using DaldaTec;

namespace Core
{
	public partial class ApplicationLogic
	{
		#region CONSTANTS
		/*---------------------------------------------------------------------------------------------
		 *  CONSTANTS
		 *-------------------------------------------------------------------------------------------*/

		public const string DirectFromArtistLabel = "Direct from artist";
		/// <summary>
		/// Public const strings are copied into each calling assembly at compile time, so changing
		/// this text takes effect only after every project that reads it is rebuilt.
		/// </summary>
		public const string EmptyGenreLabel = "Unspecified";
		public const string FormatNotAvailableLabel = "Not in this format";
		public const string ZeroPriceLabel = "Free";
		public const string GetLatestNotSupportedLabel = "This source doesn't support getting new tracks by genre at this time although new track information can still be obtained with the \"Use When Searching\" or \"Use When Rechecking Prices\" options";

		//Constants used by the presentation layer, expecially error message for user
		public const string SkipAccountCreationMessage = "You can connect to Facebook using the Account menu at the top when you'd like to try out the account based features, they're all free.\n\nOr click Cancel to do it now.";

		/// <summary>
		/// Private, so only code inside ApplicationLogic, in any of its partial files, can read
		/// these page addresses.
		/// </summary>
		private const string SupportPageURL = "http://www.product.example/Support";
		private const string PrivacyPolicyPageURL = "http://www.product.example/assets/legal/privacy.txt";
		private const string TermsAndConditionsPageURL = "http://www.product.example/assets/legal/terms.txt";
		private const string EULAPageURL = "http://www.product.example/assets/legal/eula.txt";

		/// <summary>
		/// These are mutable public statics rather than consts, so any code may change a limit at
		/// run time and the change applies to every instance at once.
		/// </summary>
		public static int MaxSearchResults = 100;
		public static int MaxTracklistItems = 10000;
		public static int MinDiskSpaceAllowedInMB = 100;
		public static int ExchangeRateStaleThesholdDays = 7;

		/// <summary>
		/// Together with the next field this bounds a range of days, 1 to 7 inclusive as set here,
		/// but nothing in this file keeps Min at or below Max after either is reassigned.
		/// </summary>
		public static int MaxGetLatestDays = 7;
		public static int MinGetLatestDays = 1;

		/// <summary>
		/// Being const, any test of this flag is decided at compile time, so changing it requires a
		/// rebuild.
		/// </summary>
		private const bool AutoSyncRemoveFromPlaylistBy = false;
		/// <summary>
		/// The value is in seconds: 5 * 60 gives 300, and a System.Timers.Timer interval in
		/// milliseconds would need it times 1000, i.e. 300000.
		/// </summary>
		private const int HousekeepingPollIntervalSeconds = 5 * 60;
		#endregion

		#region MEMBERS
		/*---------------------------------------------------------------------------------------------
		 *  MEMBERS
		 *-------------------------------------------------------------------------------------------*/

		private ConfigurationHelper _configHelper;
		private TrackHistoryManager _trackHistoryManager;
		private DatasourceManager _datasourceManager;
		private UpdateManager _updateManager;
		private FilterManager _filterManager;
		/// <summary>
		/// The playlist and shortlist are two separate instances of the same manager type, so any
		/// behaviour change to that type affects both lists.
		/// </summary>
		private TrackListManager _playlistManager;
		private TrackListManager _shortlistManager;
		private DLL_Settings _appSettings;
		private DataAccessManager _dataAccessManager;
		private StorageMigrator _storageMigrator;
		private FacebookManager _facebookManager;
		private IAudioConverter _audioConverter;
		private MediaPlayer _boundMediaPlayer;
		private bool _bufferingMessageShown;
		private TrackListType _activeTracklist;
		private bool _fastListenModeEnabled;
		private bool _installUpdateOnExit;

		/// <summary>
		/// Kept as doubles so that fractional step increments accumulate without the truncation an
		/// int would cause.
		/// </summary>
		private double _foregroundJobProgress;
		private double _foregoundJobProgressBarStep;

		private bool _trackFailedToPlay;
		private bool _debugModeEnabled;
		private bool _skippingCurrentTrack;
		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so handlers for these timers
		/// run off the thread that started them and may overlap with other work on these fields.
		/// </summary>
		private System.Timers.Timer _fastListenTimer;
		private System.Timers.Timer _playNextTrackTimer;
		private System.Timers.Timer _replayCurrentTrackTimer;
		private System.Timers.Timer _autoSyncTimer;

		/// <summary>
		/// The private setter means only ApplicationLogic code can replace this profile, while any
		/// caller can read it.
		/// </summary>
		public DaldaTec.ApplicationProfile RemoteAppProfile { get; private set; }

		private System.Timers.Timer _housekeepingTimer;

		private IEnvironmentSettings _envSettings;

		public IEnvironmentSettings EnvironmentSettings { get { return this._envSettings; } }

		/// <summary>
		/// Static, so one count is shared by all instances for the life of the process, and a long
		/// leaves ample headroom before overflow.
		/// </summary>
		private static long _playlistTracksListenedThisSession;

		/// <summary>
		/// Static with private setters, so these values are assigned only from within
		/// ApplicationLogic and are then readable process-wide.
		/// </summary>
		public static string UserAgentString { get; private set; }

		public static string RefererString { get; private set; }

		public static string ApplicationInstanceId { get; private set; }
		#endregion

		#region EVENTS
		/*---------------------------------------------------------------------------------------------
		 *  EVENTS
		 *-------------------------------------------------------------------------------------------*/
		public event LoadEventHandler AppLoadEvent;

		/// <summary>
		/// A field-like event is null until something subscribes, so raising it needs a null check
		/// or the null-conditional operator.
		/// </summary>
		public event TrackListClearedEventHandler TrackListClearedEvent;

		public event CleanupProgressEventHandler CleanupProgressEvent;

		public event JobFrameUpdateEventHandler JobFrameUpdateEvent;

		public event ShowMessageEventHandler ShowMessageEvent;

		public event ShowNotificationMessageEventHandler ShowNotificationMessageEvent;

		public event DownloadCompleteEventHandler DownloadCompleteEvent;

		public event DownloadProgressEventHandler DownloadProgressEvent;

		public event PlayNextTrackEventHandler PlayNextTrackEvent;

		public event TracksAddedToPlaylistEventHandler TracksAddedToPlaylistEvent;

		public event TrackUpdateProgressEventHandler TrackUpdateProgressEvent;

		public event PlaylistChangedEventHandler PlaylistChangedEvent;

		public event TrackRemovedFromPlaylistEventHandler TrackRemovedFromPlaylistEvent;

		public event TracksRemovedFromPlaylistEventHandler TracksRemovedFromPlaylistEvent;

		public event TrackRemovedFromShortlistEventHandler TrackRemovedFromShortlistEvent;

		public event TrackLikedEventHandler TrackLikedEvent;

		public event TrackUpdatedEventHandler TrackUpdatedEvent;

		public event PreloadProgressEventHandler PreloadProgressEvent;

		public event PreloadFinishedEventHandler PreloadFinishedEvent;

		public event SendAppReportFinishedEventHandler SendAppReportFinishedEvent;

		public event RecheckPricesProgressEventHandler RecheckPricesProgressEvent;

		#endregion
	}

	#region EVENT ARGUMENT CLASSES
	/*---------------------------------------------------------------------------------------------
	 *  EVENT ARGUMENT CLASSES
	 *-------------------------------------------------------------------------------------------*/
	public class LoadEventArgs : EventArgs
	{
		public string OldVersion { get; set; }
		public string NewVersion { get; set; }
		public bool WantsToLogin { get; set; }
		public bool LoadSuccess { get; set; }
		public bool LoginSuccess { get; set; }
	}

	public class TrackListClearedEventArgs : EventArgs
	{
		public TrackListType ClearedTrackList { get; set; }

		public TrackListClearedEventArgs(TrackListType type)
		{
			ClearedTrackList = type;
		}
	}

	public class CleanupProgressEventArgs : EventArgs
	{
		public int Value { get; set; }

		public CleanupProgressEventArgs(int value)
		{
			Value = value;
		}
	}

	public class JobFrameUpdateEventArgs : EventArgs
	{
		public UpdateJobFrameEnum Job { get; set; }
		public int Step { get; set; }
		public int Value { get; set; }
		public int CurrentCount { get; set; }
		public int TotalCount { get; set; }
		public string Message { get; set; }

		public JobFrameUpdateEventArgs(UpdateJobFrameEnum job, int step, int value, int currentCount, int totalCount, string message)
		{
			Job = job;
			Step = step;
			Value = value;
			CurrentCount = currentCount;
			TotalCount = totalCount;
			Message = message;
		}
	}

	public class ShowMessageEventArgs : EventArgs
	{
		public string Message { get; set; }
		public MessageType MessageType { get; set; }
		public bool IsNonErrorState { get; set; }

		/// <summary>
		/// With one argument this yields MessageType.Error and IsNonErrorState false, and ("x",
		/// true) also binds here. The other constructor defaults IsNonErrorState to true, so ("x",
		/// MessageType.Error) gives Error with true.
		/// </summary>
		public ShowMessageEventArgs(string message, bool isNonErrorState = false)
		{
			Message = message;
			MessageType = MessageType.Error;
			IsNonErrorState = isNonErrorState;
		}

		/// <summary>
		/// The default here is the opposite of the first constructor's, so callers who omit the
		/// flag get different results depending on which overload binds.
		/// </summary>
		public ShowMessageEventArgs(string message, MessageType messageType, bool isNonErrorState = true)
		{
			Message = message;
			MessageType = messageType;
			IsNonErrorState = isNonErrorState;
		}
	}

	public class ShowNotificationMessageEventArgs : EventArgs
	{
		public string Message { get; set; }

		public ShowNotificationMessageEventArgs(string message)
		{
			Message = message;
		}
	}

	/// <summary>
	/// With no constructor, Success starts false and TrackMetadata null unless the raiser sets
	/// them.
	/// </summary>
	public class DownloadCompleteEventArgs : EventArgs
	{
		public bool Success { get; set; }
		public DLL_Track TrackMetadata { get; set; }
	}

	public class DownloadProgressEventArgs : EventArgs
	{
		/// <summary>
		/// Both sizes are long, so totals past int.MaxValue bytes (about 2 GB) still fit.
		/// </summary>
		public long TotalBytesDownloaded { get; set; }
		public long DownloadLengthInBytes { get; set; }
		public Guid TrackGuid { get; set; }
	}

	public class PlayNextTrackEventArgs : EventArgs
	{
		public bool IsNaturalExpiration { get; set; }
	}

	public class TracksAddedToPlaylistEventArgs : EventArgs
	{
		/// <summary>
		/// None of the three lists is created by this class, so each stays null unless the raiser
		/// assigns it.
		/// </summary>
		public List<DLL_Track> RawTracks { get; set; }
		public List<DLL_Track> TracksAdded { get; set; }
		public List<TrackFetchResult> DatasourceResults { get; set; }
	}

	public class TrackUpdateProgressEventArgs : EventArgs
	{
		public int Value { get; set; }

		public TrackUpdateProgressEventArgs(int value)
		{
			Value = value;
		}
	}

	public class PlaylistChangedEventArgs : EventArgs
	{
		public FilterMode CurrentFilterType { get; set; }

		public PlaylistChangedEventArgs(FilterMode filterType)
		{
			CurrentFilterType = filterType;
		}
	}

	public class TrackRemovedFromPlaylistEventArgs : EventArgs
	{
		public Guid RemovedTrackGuid { get; set; }
		public bool SelectNextTrack { get; set; }

		public TrackRemovedFromPlaylistEventArgs(Guid guid, bool selectNextTrack)
		{
			RemovedTrackGuid = guid;
			SelectNextTrack = selectNextTrack;
		}
	}

	public class TracksRemovedFromPlaylistEventArgs : EventArgs
	{
		/// <summary>
		/// This list is null until the raiser assigns it, as there is no constructor.
		/// </summary>
		public List<Guid> RemovedTrackGuids { get; set; }
	}

	public class TrackRemovedFromShortlistEventArgs  : EventArgs
	{
		/// <summary>
		/// Like the playlist variant, this list is null unless assigned, and RemovedFromPlaylist
		/// defaults to false.
		/// </summary>
		public List<Guid> RemovedTrackGuids { get; set; }

		public bool RemovedFromPlaylist { get; set; }
	}

	public class TrackLikedEventArgs : EventArgs
	{
		public Guid TrackGuid { get; set; }
		public bool LikeIfTrue { get; set; }
	}

	public class TrackUpdatedEventArgs : EventArgs
	{
		public Guid TrackGuid { get; set; }
		public List<string> UpdatedProperties { get; set; }
	}

	public class PreloadProgressEventArgs : EventArgs
	{
		public long BytesDownloaded { get; set; }
		public long TotalBytes { get; set; }
		public Guid TrackGuid { get; set; }
	}

	public class PreloadFinishedEventArgs : EventArgs
	{
		public Guid TrackGuid { get; set; }
	}

	public class SendAppReportFinishedEventArgs : EventArgs
	{
		public bool IsBug { get; set; }

		public SendAppReportFinishedEventArgs(bool isBug)
		{
			IsBug = isBug;
		}
	}

	public class RecheckPricesProgressEventArgs : EventArgs
	{
		public int Value { get; set; }
		/// <summary>
		/// UpdatedPrices is a single string rather than a collection, so subscribers get whatever
		/// text form the raiser builds.
		/// </summary>
		public string UpdatedPrices { get; set; }

		public RecheckPricesProgressEventArgs(int value, string updatedPrices)
		{
			Value = value;
			UpdatedPrices = updatedPrices;
		}
	}

	public class SearchTracksProgressEventArgs : EventArgs
	{
		public int Value { get; set; }
		/// <summary>
		/// Mirrors the recheck-prices arguments: an int value alongside results passed as one
		/// string.
		/// </summary>
		public string SearchResults { get; set; }

		public SearchTracksProgressEventArgs(int value, string searchResults)
		{
			Value = value;
			SearchResults = searchResults;
		}
	}

	public class NotifyUserOfUpdateEventArgs : EventArgs
	{
		public DaldaTec.ApplicationProfile PublishedAppProfile { get; set; }
	}

	public class ApplicationExitEventArgs : EventArgs
	{
		public bool InstallUpdateOnExit { get; set; }
	}

	public class AccountConnectionStateChangedEventArgs : EventArgs
	{
		public AccountConnectionChangedType ChangeType { get; set; }
	}

	public class UpdateJobLabelEventArgs : EventArgs
	{
		public string Message { get; set; }

		public UpdateJobLabelEventArgs(string message)
		{
			Message = message;
		}
	}

	/// <summary>
	/// These three classes carry no data, so a subscriber learns only that the event fired and must
	/// read any state it needs elsewhere.
	/// </summary>
	public class UpdatePlaylistUIEventArgs : EventArgs
	{}

	public class UpdateShortlistUIEventArgs : EventArgs
	{}

	public class RedrawPlaylistUIEventArgs : EventArgs
	{}

	public class PreloadsChangedArgs : EventArgs
	{
		/// <summary>
		/// TrackWasLast can be set only through a constructor, while Source has a public setter.
		/// The blank check below therefore covers only the value given at construction.
		/// </summary>
		public bool TrackWasLast { get; private set; }
		public string Source { get; set; }

		/// <summary>
		/// Chains to the two-argument constructor with trackWasLast false, so the blank-source
		/// check runs on this path too.
		/// </summary>
		public PreloadsChangedArgs(string source) : this(false, source)
		{
		}

		public PreloadsChangedArgs(bool trackWasLast, string source)
		{
			// Null, empty and whitespace-only sources all throw. For example, " " throws while "x"
			// passes. The rejected value itself is passed as the exception message.
			if (string.IsNullOrWhiteSpace(source))
				throw new ArgumentException(source);
			TrackWasLast = trackWasLast;
			Source = source;
		}
	}

	public class AutoSyncLocalQueueChangedEventArgs : EventArgs
	{
		public int QueueCount { get; private set; }
		public long QueueSizeInMb { get; private set; }
		public string Source { get; set; }

		/// <summary>
		/// Sets both count and size to -1, a value no real count or size can take, so subscribers
		/// can tell this short form apart from a reported queue state.
		/// </summary>
		public AutoSyncLocalQueueChangedEventArgs(string source) : this(-1, -1, source)
		{
		}

		public AutoSyncLocalQueueChangedEventArgs(int queueCount, long queueSizeInMB, string source)
		{
			// The count and size are stored without range checks, so any values the caller passes,
			// negatives included, reach subscribers unchanged.
			QueueCount = queueCount;
			QueueSizeInMb = queueSizeInMB;
			Source = source;
		}
	}
	#endregion
}
