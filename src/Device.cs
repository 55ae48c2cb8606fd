/*
 * Holds process-wide state: the platform services, set once by Insights.Initialize, and a lazily
 * created Core shared by every Insights call.
 */
using System;
namespace Xamarin.InsightsCore
{
	static class Device
	{
		static readonly object SyncRoot = new object ();
		internal static IPlatformServices platformServices;
        public static Insights.CollectionTypes DisabledCollectionTypes = Insights.CollectionTypes.None;
		/// <summary>
		/// Reading before Initialize throws. Assigning when a value already exists is silently
		/// ignored, so the first services installed stay for the life of the process.
		/// </summary>
		internal static IPlatformServices PlatformServices {
			get {
				if (platformServices == null)
					throw new InvalidOperationException ("You MUST call Xamarin.Insights.Initialize(); prior to using it.");

				return platformServices;
			}

			set {
				if (platformServices != null)
					return;

				platformServices = value;
			}
		}

		internal static bool PlatformServiceExists {
			get {
				return !(platformServices == null);
			}
		}

		/// <summary>
		/// The volatile field plus the second null check under SyncRoot make concurrent first
		/// callers create only one Core.
		/// </summary>
		volatile static Core core;
		internal static Core Core {
			get {
				if (core != null)
					return core;

				lock (SyncRoot) {
					if (core == null)
						core = new Core ();
				}

				return core;
			}
		}

		public static string Id {
			get { return PlatformServices.GetDeviceId (); }
		}
	}
}
