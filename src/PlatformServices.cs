/*
 * Implements the desktop .NET platform layer: file storage under a per-client config directory,
 * device and app snapshots, hashing, timing and the events the core subscribes to. The main
 * constructor hooks process-wide unhandled-exception and network-availability notifications and
 * turns them into UnhandledException and NetworkChanged events. Ready sends the first network
 * report once subscribers are attached. Each file helper creates the config directory before use,
 * and the Task-returning getters run their blocking counterparts on the thread pool. The mutable
 * state is the background flag and the cache directory override.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    class PlatformServices : IPlatformServices
    {
        /// <summary>
        /// Last state accepted by SetBackgroundState; an instance starts in the foreground.
        /// </summary>
        bool isSuspended = false;
        /// <summary>
        /// Read on every ConfigDirectory access, so changing it redirects all later file
        /// operations.
        /// </summary>
        public string OverrideCacheDirectory;

        string versionIdentifier { get; set; }

        string clientNamespaceIdentifier { get; set; }

        /// <summary>
        /// Both subscriptions are to static events, so they keep this instance alive for the life
        /// of the process. Every instance built this way reports each exception and network change.
        /// </summary>
        public PlatformServices (string versionIdentifier, string clientNamespaceIdentifier, string cacheDirectoryOverride = null)
        {
            this.versionIdentifier = versionIdentifier;
            this.clientNamespaceIdentifier = clientNamespaceIdentifier;
            OverrideCacheDirectory = cacheDirectoryOverride;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            this.LogDebug("Attaching unhandled exception handler");

            // The availability flag is ignored; interfaces are re-read and the current type is
            // emitted.
            NetworkChange.NetworkAvailabilityChanged += (object sender, NetworkAvailabilityEventArgs args) => this.EmitNetworkChangedEvent();
        }
        /// <summary>
        /// Returns "" when no non-loopback interface is up. Otherwise the first active type wins,
        /// upgraded to wired if any wired interface appears, so wired beats Wi-Fi in any order.
        /// With Wi-Fi up and then Ethernet up, returnValue goes from Wifi to Wired. Every
        /// non-802.11 type counts as wired.
        /// </summary>
        string GetNetworkType ()
        {
            NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
            string returnValue = "";
            string current;

            foreach (var nic in ifaces)
            {
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    current = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? Network.Wifi : Network.Wired;

                    if (returnValue == "")
                    {
                        returnValue = current;
                    }

                    if (returnValue == Network.Wifi && current == Network.Wired)
                    {
                        returnValue = Network.Wired;
                    }
                }

            }
            return returnValue;     
        }
		/// <summary>
		/// This constructor only wires the mock emitter. It leaves version, namespace and cache
		/// override unset and attaches no app-domain or network handlers.
		/// </summary>
		public PlatformServices (IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			if (eventEmitter != null)
				eventEmitter.UnhandledException += MockOnUnhandledException;
		}

		/// <summary>
		/// Without an override this is
		/// LocalApplicationData\XamarinInsights\&lt;clientNamespaceIdentifier&gt;, recomputed on
		/// every access.
		/// </summary>
		string ConfigDirectory
		{
			get
			{
                if (OverrideCacheDirectory != null)
                {
                    return OverrideCacheDirectory;
                }

                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "XamarinInsights", clientNamespaceIdentifier);
			}
		}
        /// <summary>
        /// An event describing client UnhandledExceptions
        /// </summary>
        public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// An event describing internal exceptions
        /// </summary>
        public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
        /// <summary>
        /// An event describing a change of the background state
        /// </summary>
        public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;

        /// <summary>
        /// An event raised when the client is terminating
        /// </summary>
        public event EventHandler<EventArgs> Terminating;

        /// <summary>
        /// An event describing if a client has a new crash blob
        /// </summary>
        public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;

        /// <summary>
        /// An event describing a network state change
        /// </summary>
        public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		/// <summary>
		/// An event describing a new tracked event
		/// </summary>
		public event EventHandler<PortableTrackEventArgs> TrackEvent;
        /// <summary>
        /// Call when PlatformServices are loaded and NetworkChanged can be triggered
        /// </summary>
        public void Ready ()
        {
            // Subscribers attached before this call get the current network type here; later
            // changes come through the NetworkAvailabilityChanged hook.
            EmitNetworkChangedEvent();
        }

		public void EmitNetworkChangedEvent ()
		{
            string networkInterface = GetNetworkType();
			// Copying the delegate first stops an unsubscribe on another thread from nulling it
			// between the check and the call.
			var handler = NetworkChanged;
			if (handler != null)
				handler(this, new FuzzyNetworkChangeEventArgs(FuzzyNetworkState.Unlimited, networkInterface));
		}
        /// <summary>
        /// This can be used to force a client to unhandled exceptions
        /// </summary>
        /// <param name="eventEmitter">Event emitter.</param>
        public void InjectMockEventEmitter (IMockUnhandledExceptionEventEmitter eventEmitter)
        {
            // Calling this twice with the same emitter subscribes twice, so each mock exception is
            // raised twice.
            if (eventEmitter != null)
                eventEmitter.UnhandledException += MockOnUnhandledException;
        }

        public delegate void UnhandledExceptionMockHandler(Exception exception);

        /// <summary>
        /// Get a list of all the loaded managed assemblies.
        /// </summary>
        public Assembly[] GetAssemblies ()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GenerateHash(string input)
        {
            // Encoding.Unicode hashes the UTF-16 bytes, so the result differs from a UTF-8 hash of
            // the same text. BitConverter.ToString renders the 64-byte digest as uppercase hex
            // pairs joined by dashes, 191 characters long.
            var sha512 = new SHA512Managed();
            var hash = sha512.ComputeHash(Encoding.Unicode.GetBytes(input));
            return BitConverter.ToString(hash);

        }

        public void EmitInternalException(Exception exception , bool disableInsights = false)
        {
            try
            {
                // A NullReferenceException thrown inside a subscriber is also swallowed by the
                // catch below.
                var handler = InternalException;

                if (handler != null)
                    handler(this, new PortableUnhandledExceptionEventArgs(exception , disableInsights));
            }
            catch (NullReferenceException)
            {
                // it was null. Ignore this.
            }
        }

        public long GetMilliSecondsSinceEpoch()
        {
            // UtcNow minus 1970-01-01 as raw ticks; the cast drops fractional milliseconds.
            return (long)(System.DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalMilliseconds;
        }

        public string SystemLogs()
        {
            return "";
        }

        public void EmitTerminating()
        {
			try
			{
				var handler = Terminating;

				if (handler != null)
					handler(this, null);
			}
			catch (NullReferenceException)
			{
				// it was null. Ignore this.
			}
		}

		/// <summary>
		/// Let the platform know it has moved either to a background state or a foreground state
		/// </summary>
		public void SetBackgroundState(bool isSuspendedState)
		{
			// Repeated calls with the same state are no-ops, so subscribers only see transitions.
			if (isSuspendedState == isSuspended)
				return;

			// The flag changes before handlers run, so it stays updated even if a handler throws.
			isSuspended = isSuspendedState;

			try
			{
				var handler = BackgroundStateChange;

				if (handler != null)
					handler(this, new BackgroundedChangedEventArgs(isSuspended));
			}
			catch (NullReferenceException)
			{
				// it was null. Ignore this.
			}
		}

        public bool IsBackgrounded()
        {
            return this.isSuspended;
        }

        public IExceptionProcessor GetExceptionProcessor ()
        {
            // A new processor is returned on each call; nothing is shared between callers.
            return new DefaultExceptionProcessor();
        }

        public string GetDeviceId()
        {
            var ifaces = NetworkInterface.GetAllNetworkInterfaces();
            // Concatenates the MAC address of every interface in enumeration order. Adding,
            // removing or reordering adapters changes the resulting id.
            var concat = ifaces.Aggregate("", (current, nic) => current + nic.GetPhysicalAddress());
            var sha512 = new SHA512Managed();
            // Unlike GenerateHash this hashes UTF-8 bytes, but the output uses the same dashed hex
            // format.
            var hash = sha512.ComputeHash(Encoding.UTF8.GetBytes(concat));
            return BitConverter.ToString(hash);
        }

        public Task<AppState> GetAppState()
        {
            // Exceptions from the blocking method surface through the returned task, not at this
            // call.
            return Task.Factory.StartNew(GetAppStateBlocking);
        }

        public Task<DeviceState> GetDeviceState()
        {
            return Task.Factory.StartNew(GetDeviceStateBlocking);
        }

        public Task<DeviceInfoData> GetDeviceInfoData()
        {
			return Task.Factory.StartNew(() => GetDeviceInfoDataBlocking());
        }

        public DeviceInfoData GetDeviceInfoDataBlocking()
        {
            var drives = new List<Json.Drive>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Only fixed drives are listed; removable and network drives are skipped.
                if (drive.DriveType == DriveType.Fixed)
                {
                    drives.Add(new Json.Drive{ Name = drive.Name, Size = drive.TotalSize });
                }
            }
            string applicationID;
            // GetEntryAssembly can return null when there is no managed entry point; the resulting
            // exception falls back to "unknown".
            try
            {
                applicationID = Assembly.GetEntryAssembly().GetName().Name;
            }
            catch(Exception)
            {
                applicationID = "unknown";
            }
            string operatingSystem = "";
            string version = "";
            int cpuCount = 1;
            long memory = 0;
            string locale = "";
            // Read outside any try, so an exception here ends the method and faults the task from
            // GetDeviceInfoData.
            var resolution = new DeviceResolution {Height = Screen.PrimaryScreen.Bounds.Height, Width = Screen.PrimaryScreen.Bounds.Width};
            // Each lookup is guarded separately, so a NullReferenceException leaves only that
            // field at its default ("", 1 CPU, 0 bytes). Other exception types still propagate.
            try
            {
                operatingSystem = Environment.OSVersion.Platform.ToString();
            }
            catch (NullReferenceException) { }
            try
            {
                version = Environment.OSVersion.VersionString;
            }
            catch (NullReferenceException) { }
            try
            {
                cpuCount = Environment.ProcessorCount;
            }
            catch (NullReferenceException) { }
            try
            {
                memory = PlatformServices.GetTotalMemory();
            }
            catch (NullReferenceException) { }
            try
            {
                locale = System.Globalization.CultureInfo.CurrentUICulture.Name;
            }
            catch (NullReferenceException) { }
            // PlatformID, Jailbroken, Manufacturer, MobileOperator and Model are fixed values on
            // this platform.
            return new DeviceInfoData
            {
                ApplicationID = applicationID,
                PlatformID = "net40",
                Drives = drives.ToArray(),
                Jailbroken = false,
                Manufacturer = "unknown",
                MobileOperator = "unknown",
                Model = "unknown",
                OS = operatingSystem,
                TotalMemory = memory,
                Version = version,
                CpuCount = cpuCount,
                Locale = locale,
                Resolution = resolution
            };
        }

        public Task<Stream> GetFileReadStream(string id)
        {
            return Task.Factory.StartNew(() => GetFileReadStreamBlocking(id));
        }

        public Task<Stream> GetFileWriteStream(string id)
        {
            return Task.Factory.StartNew(() => GetFileWriteStreamBlocking(id));
        }

        /// <summary>
        /// File.Create truncates an existing file, so a caller always starts writing from empty
        /// content.
        /// </summary>
        public Stream GetFileWriteStreamBlocking(string id)
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
            }
            var filename = Path.Combine(ConfigDirectory, id);
            return File.Create(filename);
        }

        public string[] GetDirectoryListing()
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
            }
            // Returns full paths. DeleteFile and GetFileReadStreamBlocking reduce them to the file
            // name, so these entries can be passed straight in.
            return Directory.GetFiles(ConfigDirectory);
        }

        public void DeleteFile(string filename)
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
            }
            // Stripping to the file name keeps the delete inside ConfigDirectory, whatever
            // directory part the caller passed.
            filename = Path.GetFileName(filename);
            try
            {
                File.Delete(Path.Combine(ConfigDirectory, filename));
            }
            catch (Exception ex)
            {
                // Failures are caught and handed to LogDebug rather than rethrown, so callers
                // never see a failed delete.
                LogDebug("Could not delete file: " + filename + ": " + ex.Message);
            }
        }

        public AppState GetAppStateBlocking()
        {
            long memoryUse = 0;

            try
            {
                // Any failure leaves 0 rather than failing the whole snapshot.
                memoryUse = Process.GetCurrentProcess().WorkingSet64;
            }
            catch (Exception)
            {
            }

            // Backgrounded is reported as false even when SetBackgroundState marked the app
            // suspended.
            return new AppState
            {
                Backgrounded = false,
                MemoryUse = memoryUse,
                Orientation = States.Orientation.Unknown
            };
        }

        public DeviceState GetDeviceStateBlocking()
        {
            long freeSpace = 0;

            foreach(var drive in DriveInfo.GetDrives()){

                // Matches the fixed drive rooted at C:\ or at the current drive's root, which is
                // what "\" resolves to. If several match, the last one enumerated wins; if none
                // match, FreeSpace stays 0.
                if (drive.DriveType== System.IO.DriveType.Fixed){
                    var c  = new DirectoryInfo(@"C:\");
                    var root = new DirectoryInfo(@"\");
                    if (drive.RootDirectory.FullName == c.FullName || drive.RootDirectory.FullName == root.FullName)
                    {
                        freeSpace = drive.AvailableFreeSpace;
                    }
                }

            }

            long memoryUse = 0;
            try
            {
                memoryUse = Process.GetCurrentProcess().WorkingSet64;
            }
            catch (Exception)
            {
            }

           // Battery, charging, orientation and operator are constants here; NetworkState is
           // Unknown rather than taken from GetNetworkType.
           return new DeviceState
            {
                BatteryLevel = 100.0f, 
                Charging = false, 
                DeviceOrientation = States.Orientation.Unknown, 
                FreeSpace = freeSpace, 
                MemoryUse = memoryUse, 
                MobileOperator = "", 
                NetworkState = Network.Unknown,
                TotalMemory = PlatformServices.GetTotalMemory()
            };
        }

        public string GetAppVersion()
        {
            return versionIdentifier;
        }

        public string GetAppExtraVersion()
        {
            return "";
        }

        void HandleException(object sender, Exception exception)
        {
            // DisableInsights keeps its default, unlike EmitInternalException, which can set it.
            var args = new PortableUnhandledExceptionEventArgs
            {
                Exception = exception
            };
            LogDebug("Handling exception: " + exception);
            UnhandledException?.Invoke(sender, args);
        }

        void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            // The cast throws if the runtime reports a thrown object that is not an Exception.
            var exception = (Exception)unhandledExceptionEventArgs.ExceptionObject;
            HandleException(sender, exception);
        }

		void MockOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			// Mock arguments are forwarded unchanged and skip the LogDebug call in
			// HandleException.
			this.UnhandledException?.Invoke(sender, portableUnhandledExceptionEventArgs);
		}

        Stream GetFileReadStreamBlocking(string id)
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
            }
            // Only the file name part of id is used, so paths from GetDirectoryListing map back
            // into ConfigDirectory.
            var filename = Path.Combine(ConfigDirectory, Path.GetFileName(id));
            try
            {
                return File.OpenRead(filename);
            }
            catch (FileNotFoundException)
            {
                // A missing file is created empty and that stream returned, so callers get a
                // zero-length stream and the file exists afterwards.
                return File.Create(filename);
            }
        }

        static bool IsRunningOnMono
        {
            // Mono is detected by whether the Mono.Runtime type can be loaded.
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        /// <summary>
        /// Both branches return bytes. On Mono a missing counter category or type gives 0.
        /// Elsewhere WMI is queried, and the largest TotalPhysicalMemory across returned rows is
        /// kept.
        /// </summary>
        static long GetTotalMemory()
        {
            if (IsRunningOnMono)
            {
                try
                {
                    using (var ctrTotalMemory = new PerformanceCounter("Mono Memory", "Total Physical Memory"))
                        return ctrTotalMemory.RawValue;
                }
                catch (InvalidOperationException){}
                catch (TypeLoadException){}
                return 0;
            }
            else
            {                
                long totalMemory = 0;
                using (var mgmtClass = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                using (var results = mgmtClass.Get())
                foreach(ManagementObject wmi in results)
                using (wmi)
                {
                    var installed = Convert.ToInt64(wmi.Properties["TotalPhysicalMemory"].Value);
                    // Keeps the running maximum, so a row reporting less never lowers the total.
                    totalMemory = (totalMemory < installed) ? installed : totalMemory;
                }
                return totalMemory;
            }
        }

        // not logging to file for the moment
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        /// <summary>
        /// Logs a debugging messages.
        /// </summary>
        /// <param name="message">The message to store in the log.</param>
        public void LogDebug(String message)
        {
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="message">The message to store in the log.</param>
        public void LogWarning(String message)
        {
            message = "Warning: " + message;
        }

        public bool IsCompressedStreamSupported()
        {
            // Support checks and stream wrapping both go through CompressionHandler.
            return CompressionHandler.PerformCompressionCheck();
        }

        public Stream GetCompressedStream(Stream stream, CompressionMode compressionMode)
        {
            return CompressionHandler.GetCompressedStream(stream, compressionMode);
        }
        public IWebPoster CreateWebPoster ()
        {
            // Each call returns a new poster, so callers don't share one.
            return new WebPoster40();
        }
        public IStopwatch GetStopwatch()
        {
            // Each call returns a new stopwatch, so separate measurements don't interfere.
            return new PlatformStopWatch();
        }
    }
}
