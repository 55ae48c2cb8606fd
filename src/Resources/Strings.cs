/*
 * Constant names, header keys and patterns shared across the SDK.
 */
namespace Xamarin.InsightsCore.Resources
{
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	internal struct Strings
    {
        /// <summary>
        /// The placeholders are timestamp, API key and unique key, in the same order as the named
        /// groups of JournalFilenameMatch; Journal, JournalFilenameMangler and JournalManager
        /// depend on the two staying in step.
        /// </summary>
        public const string JournalFilename = "XamarinInsightsJournalv2-{0}-{1}-{2}.json.gz";
        public const string JournalFilenameMatch = "XamarinInsightsJournalv2-(?<timestamp>\\d+)-(?<apikey>[A-Za-z0-9]+)-(?<uniquekey>[A-Za-z0-9]+).json.gz";

        public const string StoredLastCommunicationTime = "xamInsightsLastCommunicationTime.cache";

        public const string PendingCrashReportsFileName = "xamPendingCrashReport";
        public const string PendingStartupCrashReportsFileName = "xamPendingStartupCrashReport";

        public const string UnhandledExceptionNote = "X-Unhandled-Exception";
        public const string HandledExceptionNote = "X-Handled-Exception";

        public const string PingOkayReply = "X-Pong";
        public const string PingRequestDeviceInfoReply = "X-Request-DeviceInfo";

        public const string ExceptionLogCat = "X-Exception-LogCat";
        public const string ApiHost = "https://telemetry.example/api";

        public const WebPosterCompression CompressionType = WebPosterCompression.GZip;

        /// <summary>
        /// Matches one flat JSON object whose apiRevision, dataString, endpoint and getType members
        /// may appear in any order; the first three accept either case of their initial letter, and
        /// dataString allows escaped characters inside its quotes.
        /// </summary>
        public const string JournalDeSerializeMatcher = @"\s*{(?:(?:\s*""(a|A)piRevision"":\s?(?<apiRevision>\d+),?)|(?:\s*""(d|D)ataString"":\s?""(?<dataString>(?:[^""\\]|\\.)*)"",?)|(?:\s*""(e|E)ndpoint"":\s?""(?<endpoint>.*?)"",?)|(?:\s*""getType"":\s?""(?<getType>.*?)"",?))+\s*}";

        internal static readonly ReadOnlyCollection<string> ReservedTrackKeywords = new ReadOnlyCollection<string>(
            new List<string> {
                    "X-App-State",
                    "X-Network-Change",
                    "X-Startup-Timing",
                    "X-Xamarin-Duration"
                }
            );
    }
}
