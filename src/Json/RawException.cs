/*
 * Builds exception reports: RawException is an Envelope at API revision 7 pairing an
 * ExceptionMessage with app and device state snapshots, and ExceptionMessage exposes the
 * exception, a severity label and platform data fetched on demand.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore.Json
{
	internal class RawException : Envelope
	{
		public AppState AppState;
		public DeviceState DeviceState;
		public ExceptionMessage RawStackTrace;
		public string Source;

		RawException(string linkedIdentity, Exception exception, Insights.Severity warningLevel=Insights.Severity.Warning) : base(7, linkedIdentity)
		{
			RawStackTrace = new ExceptionMessage(exception, warningLevel);
			Source = "";
		}

		/// <summary>
		/// The constructor is private, so reports come from here; both snapshots are fetched
		/// through blocking platform calls before the object is returned.
		/// </summary>
		public static RawException GetRawException(string linkedIdentity, Exception exception, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			return new RawException(linkedIdentity, exception, warningLevel)
			{
				AppState = Device.PlatformServices.GetAppStateBlocking(),
				DeviceState = Device.PlatformServices.GetDeviceStateBlocking()
			};
		}
	}

	internal class ExceptionMessage
	{
		public readonly Exception BaseException;
		private readonly Insights.Severity warningLevel;

		/// <summary>
		/// Maps severity to the lowercase labels warning, error and critical; any other value falls
		/// back to warning.
		/// </summary>
		public string WarningLevel
		{
			get
			{
				switch (warningLevel)
				{
					case Insights.Severity.Warning:
						return "warning";

					case Insights.Severity.Error:
						return "error";

					case Insights.Severity.Critical:
						return "critical";

					default:
						return "warning";
				}
			}
		}

		public ExceptionMessage(Exception baseException) : this(baseException, Insights.Severity.Warning)
		{
		}

		public ExceptionMessage(Exception baseException, Insights.Severity warningLevel)
		{
			BaseException = baseException;
			this.warningLevel = warningLevel;
		}

		public System.Collections.IDictionary GatheredData
		{
			// Recomputed on every read: asks the exception processor for extra data, then stores
			// the system logs under the ExceptionLogCat key, replacing any value already there.
			get
			{
				var gatheredData = Device.PlatformServices.GetExceptionProcessor().GatherExtraDataForException(BaseException);

				gatheredData[Strings.ExceptionLogCat] = Device.PlatformServices.SystemLogs();
				
				return gatheredData;
			}
		}

		public IEnumerable<Log> Logs
		{
			get
			{
				return Device.PlatformServices.GetExceptionProcessor().GatherLogs();
			}
		}

		public IEnumerable<Assembly> Assemblies
		{
			get
			{
				return Device.PlatformServices.GetAssemblies();
			}
		}
	}
}
