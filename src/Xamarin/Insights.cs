/*
 * Public static entry point for the library. Initialize must run first, since
 * Device.PlatformServices throws until it has installed either the debug-mode services or the
 * platform services. Most members then forward to the single, lazily created Device.Core.
 * Collection-type flags live in a static field on Device instead.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.States;

namespace Xamarin
{
    public static class Insights
    {
        /// <summary>
        /// Passing this exact string as the API key to Initialize selects the debug-mode services
        /// instead of the platform ones.
        /// </summary>
        public static string DebugModeKey = "X-Xamarin-DebugModeKey";

        /// <summary>
        /// Flags combine bitwise, so disabling HardwareInfo and Locale gives 2 | 8 = 10.
        /// </summary>
        [Flags]
        public enum CollectionTypes: int 
        {
            None = 0,
            Jailbroken = 1 << 0,
            HardwareInfo = 1 << 1,
            NetworkInfo = 1 << 2,
            Locale = 1 << 3,
            OSInfo = 1 << 4,
        }

        public delegate void HasPendingCrashReportEventHandler(object sender, bool isStartupCrash);
		static HasPendingCrashReportEventHandler hasPendingCrashReport;

		/// <summary>
		/// Services are installed only by a call that finds none present, but Core.Initialize runs
		/// on every call with the key given.
		/// </summary>
		public static void Initialize(string apiKey, string versionIdentifier, string appIdentifier, string cacheDirectoryOverride=null){
            if (!Device.PlatformServiceExists)
            {
                if (apiKey == DebugModeKey)
                    Device.PlatformServices = new DebugModePlatformServices();
                else
                    Device.PlatformServices = new PlatformServices(versionIdentifier, appIdentifier, cacheDirectoryOverride);
            }

			Device.Core.Initialize (apiKey);
		}

		/// <Summary>
		/// Terminate this instance for platforms with a hard kill switch
		/// This call is always safe to execute
		/// </Summary>
		public static void Terminate ()
		{
			// Only the concrete platform services can emit termination; with the debug-mode
			// services the cast yields null and nothing happens.
			PlatformServices platformServices = Device.PlatformServices as PlatformServices;

			if (platformServices != null)
				platformServices.EmitTerminating ();
		}

		/// <summary>
		/// Platform specific call for devices that want to distinguish 'backgrounded' and 'suspended'
		/// in this case backgrounded || suspended = IsSuspend. 
		/// </summary>
		public static bool IsSuspended {
			get { return Device.PlatformServices.IsBackgrounded (); }
			set {
				// Setting takes effect only with the concrete platform services. In debug mode the
				// value is dropped and the getter keeps returning false.
				var syncedPlatformServices = Device.PlatformServices as Xamarin.InsightsCore.PlatformServices;

				if (syncedPlatformServices != null)
					syncedPlatformServices.SetBackgroundState (value);
			}
		}

		public static event HasPendingCrashReportEventHandler HasPendingCrashReport {
			// Custom accessors route subscriptions to the static delegate that
			// InvokeHasPendingCrashReport raises.
			add {
				hasPendingCrashReport += value;
			}

			remove {
				hasPendingCrashReport -= value;
			}
		}

		internal static void InvokeHasPendingCrashReport(bool isStartupCrash = false)
		{
			// Handlers receive a null sender because the event is static, and the local copy keeps
			// a concurrent unsubscribe from nulling the delegate mid-call.
			var handler = hasPendingCrashReport;

			if (handler != null)
				handler (null, isStartupCrash);
		}

		/// <summary>
		/// Allows you to check to see if you have already initialized our API
		/// </summary>
		public static bool IsInitialized {
			get { return Device.PlatformServiceExists; }
		}

        /// <summary>
        /// Disable certain collection fields which might cause your apps usability score to suffer.
        /// </summary>
        public static CollectionTypes DisableCollectionTypes {
            // Stored on Device rather than Core, so reading or writing it does not create Core.
            get { return Device.DisabledCollectionTypes; }
            set { Device.DisabledCollectionTypes = value; }
        }
        /// <summary>
        /// Indicates if collection should be disabled
        /// </summary>
        public static bool DisableCollection {
            // This and the following toggles go through Device.Core, creating it on first use.
            get { return Device.Core.DisableCollection; }
            set { Device.Core.DisableCollection = value; }
        }

        public static bool DisableDataTransmission {
            get { return Device.Core.DisableDataCommunication; }
            set { Device.Core.DisableDataCommunication = value; }
        }

        public static bool DisableExceptionCatching {
            get { return Device.Core.DisableExceptionCatching; }
            set { Device.Core.DisableExceptionCatching = value; }
        }

        public static bool ForceDataTransmission {
            get { return Device.Core.ForceDataCommunication; }
            set { Device.Core.ForceDataCommunication = value; }
        }

        /// <summary>
        /// Specify the key to a user
        /// </summary>
		public static void Identify(string uid, IDictionary<string, string> table)
		{
            Device.Core.Identify(uid, table);
		}

        public static void Identify(string uid, string key, string value)
        {

            Device.Core.Identify(uid, key, value);
        }

        public static class Traits
        {
            public const string Address     = "address";
            public const string Age         = "age";
            public const string Avatar      = "avatar";
            public const string DateOfBirth = "dateOfBirth";
            public const string CreatedAt   = "createdAt";
            public const string Description = "description";
            public const string Email       = "email";
            public const string FirstName   = "firstName";
            public const string Gender      = "gender";
            public const string LastName    = "lastName";
            public const string Name        = "name";
            public const string Phone       = "phone";
            public const string Website     = "website";

            public const string GuestIdentifier = "X-Xamarin-Identify-Guest";
        }

        public static void Track(string trackIdentifier, IDictionary<string, string> table = null) 
        {
            // A non-null table is passed by reference so the sanitizer can replace it before
            // tracking; a null table goes to Core.Track unchanged.
            if (table != null)
                Device.Core.SanatizeTrackData(ref table);
            Device.Core.Track(trackIdentifier, table);
        }

        public static void Track(string trackIdentifier, string key, string value)
        {
            // The single pair is wrapped in a new one-entry dictionary that goes through the same
            // sanitizing step as the table overload.
            IDictionary<string, string> newDictionary = new Dictionary<string, string> { {key, value}  };
            Device.Core.SanatizeTrackData (ref newDictionary);
            Device.Core.Track(trackIdentifier, newDictionary);
        }

        public static ITrackHandle TrackTime(string identifier, IDictionary<string, string> table = null)
        {
            // The handle comes from Core, and the table is passed on as given.
            return Device.Core.TrackTime(identifier, table);
        }

        public static ITrackHandle TrackTime(string identifier, string key, string value)
        {
            return Device.Core.TrackTime(identifier, new Dictionary<string, string>{ {key, value} });
        }

        /// <summary>
        /// Declared order gives Warning 0, Error 1 and Critical 2.
        /// </summary>
        public enum Severity
        {
            Warning,
            Error,
            Critical
        }

        /// <summary>
        /// With no arguments this submits a null exception at Warning severity.
        /// </summary>
        public static void Report(Exception exception=null, Severity warningLevel=Severity.Warning)
		{
            Device.Core.SubmitException(exception, warningLevel);
		}

        public static void Report(Exception exception, System.Collections.IDictionary extraData, Severity warningLevel=Severity.Warning)
        {
            Device.Core.SubmitException(exception, extraData, warningLevel);
        }

        public static void Report(Exception exception, string key, string value, Severity warningLevel=Severity.Warning)
        {
            Device.Core.SubmitException(exception, key, value, warningLevel);
        }

        /// <summary>
        /// This and the two purge methods return Core's task directly, so callers await the save or
        /// purge itself.
        /// </summary>
        public static Task Save()
		{
			return Device.Core.Save ();
		}

		public static Task PurgePendingCrashReports()
		{
			return Device.Core.PurgePendingCrashReports ();
		}

		public static Task PurgeAllPendingData()
		{
			return Device.Core.PurgeAllPendingData ();
		}
    }
}
