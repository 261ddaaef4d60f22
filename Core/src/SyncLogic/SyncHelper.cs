/*
 * Exposes synchronisation as static members over one SyncManager that SetAppLogic builds from the
 * ApplicationLogic and environment settings. SetAppLogic also subscribes private relay handlers to
 * the manager's events, and each relay re-raises the message on the matching static event here, so
 * callers subscribe to SyncHelper rather than to the manager. The other members forward to the
 * manager, the application settings or the environment settings, so SetAppLogic must run first or
 * they throw NullReferenceException.
 */
namespace Core.SyncLogic
{
	using System;
	using System.Collections.Generic;

	public static class SyncHelper
	{
		/// <summary>
		/// Set by SetAppLogic; read only by LastNetworkSyncTarget to reach the application
		/// settings.
		/// </summary>
		private static ApplicationLogic _sollavanApp;
		private static SyncManager _syncManager;

		private static IEnvironmentSettings _environmentSettings;

		// Messaging Event handling
		public delegate void SyncHelperMessageEventHandler(string message);
		/// <summary>
		/// Carries a status text together with a percentage, used for SyncProgressUpdate.
		/// </summary>
		public delegate void SyncHelperProgressEventHandler(string message, int percentComplete);

		// Application specific synch events
		public static event SyncHelperMessageEventHandler ArchiveSentSuccessfully;
		public static event SyncHelperMessageEventHandler ArchiveSendFailed;
		public static event SyncHelperMessageEventHandler ArchiveReceiveFailed;
		public static event SyncHelperMessageEventHandler PackageCreationFailed;
		public static event SyncHelperMessageEventHandler PackageExtractedSuccessfully;
		public static event SyncHelperMessageEventHandler PackageExtractionFailed;
		public static event SyncHelperMessageEventHandler PackageArchivingFailed;
		public static event SyncHelperMessageEventHandler PackageImportedSuccessfully;
		public static event SyncHelperMessageEventHandler PackageImportFailed;

		// Internal synch events
		public static event SyncHelperProgressEventHandler SyncProgressUpdate;
		public static event SyncHelperMessageEventHandler SyncMessageUpdate;


		#region Message Handlers

		/// <summary>
		/// Each relay checks its event for null first, so a manager event with no subscriber here
		/// is dropped instead of throwing.
		/// </summary>
		private static void HandlePackageImportedSuccessfully(string message)
		{
			if (PackageImportedSuccessfully != null)
				PackageImportedSuccessfully(message);
		}

		private static void HandlePackageImportFailed(string message)
		{
			if (PackageImportFailed != null)
				PackageImportFailed(message);
		}

		private static void HandlePackageExtractionFailed(string message)
		{
			if (PackageExtractionFailed != null)
				PackageExtractionFailed(message);
		}

		private static void HandlePackageCreationFailed(string message)
		{
			if (PackageCreationFailed != null)
				PackageCreationFailed(message);
		}

		private static void HandlePackageExtractedSuccessfully(string message)
		{
			if (PackageExtractedSuccessfully != null)
				PackageExtractedSuccessfully(message);
		}

		private static void HandlePackageArchivingFailed(string message)
		{
			if (PackageArchivingFailed != null)
				PackageArchivingFailed(message);
		}

		private static void HandleArchiveSentSuccessfully(string message)
		{
			if (ArchiveSentSuccessfully != null)
				ArchiveSentSuccessfully(message);
		}

		private static void HandleArchiveSendFailed(string message)
		{
			if (ArchiveSendFailed != null)
				ArchiveSendFailed(message);
		}

		private static void HandleArchiveReceiveFailed(string message)
		{
			if (ArchiveReceiveFailed != null)
				ArchiveReceiveFailed(message);
		}

		private static void HandleSyncMessageUpdate(string message)
		{
			if (SyncMessageUpdate != null)
				SyncMessageUpdate(message);
		}

		private static void HandleSyncProgressUpdate(string message, int percentComplete)
		{
			if (SyncProgressUpdate != null)
				SyncProgressUpdate(message, percentComplete);
		}

		#endregion

		/// <summary>
		/// Calling this again builds a fresh SyncManager and subscribes the relays to it; the
		/// static events here keep their own subscribers across that change.
		/// </summary>
		internal static void SetAppLogic(ApplicationLogic appLogic, IEnvironmentSettings environmentSettings)
		{
			_sollavanApp = appLogic;
			_syncManager = new SyncManager(appLogic, environmentSettings);
			_environmentSettings = environmentSettings;

			// The two progress and message events are wired first, then the nine outcome events;
			// each manager event feeds the name-matching event here.
			_syncManager.SynchProgressUpdate += HandleSyncProgressUpdate;
			_syncManager.SynchMessageUpdate += HandleSyncMessageUpdate;

			_syncManager.ArchiveReceiveFailed += HandleArchiveReceiveFailed;
			_syncManager.ArchiveSendFailed +=HandleArchiveSendFailed;
			_syncManager.ArchiveSentSuccessfully +=HandleArchiveSentSuccessfully;
			_syncManager.PackageArchivingFailed +=HandlePackageArchivingFailed;
			_syncManager.PackageExtractedSuccessfully += HandlePackageExtractedSuccessfully;
			_syncManager.PackageCreationFailed += HandlePackageCreationFailed;
			_syncManager.PackageExtractionFailed +=HandlePackageExtractionFailed;
			_syncManager.PackageImportFailed +=HandlePackageImportFailed;
			_syncManager.PackageImportedSuccessfully +=HandlePackageImportedSuccessfully;
		}

		/// <summary>
		/// Comes straight from the environment settings, not from the manager, unlike
		/// GetTransferMethodOptions.
		/// </summary>
		public static List<SyncTransferMethod> AvailableTransferMethods
		{
			get { return _environmentSettings.SyncTransferMethods; }
		}

		public static List<SyncDataType> GetDataTypesFromSelectedPackage()
		{
			return _syncManager.GetDataTypesFromSelectedPackage();
		}

		public static List<SyncDirection> GetSyncDirectionOptions()
		{
			return _syncManager.GetSynchDirectionOptions();
		}

		public static List<SyncDataType> GetAllSyncDataTypes()
		{
			return _syncManager.GetSynchDataTypes();
		}

		public static void SetSyncDirection(SyncDirection direction)
		{
			_syncManager.SetSynchDirection(direction);
		}

		/// <summary>
		/// Reads and writes the value on the application's settings object; this property stores
		/// nothing itself.
		/// </summary>
		public static string LastNetworkSyncTarget
		{
			get { return _sollavanApp.GetApplicationSettings().LastNetworkSynchTarget;}
			set { _sollavanApp.GetApplicationSettings().LastNetworkSynchTarget = value;}
		}

		public static List<SyncDataType> GetDataTypeCapabilitiesOfTransferMethod()
		{
			return _syncManager.GetDataTypeCapabilitiesOfTransferMethod();
		}

		public static bool SetTransferMethod(SyncTransferMethod transferMethodToSet)
		{
			return _syncManager.SetTransferMethod(transferMethodToSet);
		}

		public static bool SendSync(List<SyncDataType> dataTypes, string destination)
		{
			return _syncManager.SendSynch(dataTypes, destination);
		}

		public static bool ReceiveAndExtractSync(string source)
		{
			return _syncManager.ReceiveAndExtractSynch(source);
		}

		public static bool ImportPackage(List<SyncImportAction> importActions)
		{
			return _syncManager.ImportPackage(importActions);
		}

		public static void Cleanup()
		{
			_syncManager.Cleanup();
		}

		public static List<SyncTransferMethod> GetTransferMethodOptions()
		{
			return _syncManager.GetTransferMethodOptions();
		}

		/// <summary>
		/// Dereferences TransferMethod, which IsTransferMethodSet shows can be null; check that
		/// property first to avoid a NullReferenceException.
		/// </summary>
		public static SyncTransferMethod TransferMethodType
		{
			get
			{
				return _syncManager.TransferMethod.Type;
			}
		}

		public static bool IsTransferMethodSet
		{
			get
			{
				return _syncManager.TransferMethod != null;
			}
		}

		public static SyncDirection Direction
		{
			get { return _syncManager.Direction; }
		}

		/// <summary>
		/// Read from the manager on each access, as are Direction and the transfer method
		/// properties.
		/// </summary>
		public static bool PackageCreated
		{
			get { return _syncManager.PackageCreated; }
		}
	}
}
