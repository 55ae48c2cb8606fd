/*
 * Turns an exception into report data: its raw stack trace text, plus a tree of dictionaries under
 * one header key. GatherExtraDataForException calls GetExtendedStackTrace, which records the type
 * name and uses GatherFrameData for the frames. It then recurses into inner exceptions, so the
 * tree mirrors the exception chain. GatherLogs collects nothing and returns an empty list.
 */
namespace Xamarin.InsightsCore
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Reflection;
	using Xamarin.InsightsCore.Json;
	using Xamarin.InsightsCore.Resources.TrackStrings;

	internal class DefaultExceptionProcessor : IExceptionProcessor
	{
		public string GetStackTrace(Exception exception)
		{
			return exception.StackTrace;
		}

		public IDictionary GatherExtraDataForException(Exception exception)
		{
			var data = new Dictionary<string, object>();
			data["X-Xamarin-StackTrace"] = this.GetExtendedStackTrace(exception);
			return data;
		}

		public IEnumerable<Log> GatherLogs()
		{
			return new List<Log>();
		}

		/// <summary>
		/// Frames whose method cannot be resolved are skipped, so the list can be shorter than
		/// FrameCount; the module version id is stored as a string.
		/// </summary>
		IEnumerable GatherFrameData(Exception exception)
		{
			var list = new List<IDictionary>();

			StackTrace stackTrace = new StackTrace(exception);
			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				StackFrame frame = stackTrace.GetFrame(i);
				MethodBase method = frame.GetMethod();
				if (method == null)
					continue;
				Dictionary<string, object> callStackDictionary = new Dictionary<string, object>();
				if (method.DeclaringType != null)
				{
					// The key is omitted when the method has no declaring type, as with global
					// module methods.
					callStackDictionary["methodNamespace"] = method.DeclaringType.FullName;
				}
				callStackDictionary["method"] = method.ToString();
				callStackDictionary["metadataToken"] = method.MetadataToken;
				callStackDictionary["ilOffset"] = frame.GetILOffset();
				callStackDictionary["nativeOffset"] = frame.GetNativeOffset();
				callStackDictionary["mvid"] = "" + method.Module.ModuleVersionId;
				list.Add(callStackDictionary);
			}

			return list;
		}

		IDictionary GetExtendedStackTrace(Exception exception)
		{
			var data = new Dictionary<string, object>();
			data["type"] = exception.GetType().Name;
			data["frames"] = this.GatherFrameData(exception);
			// An AggregateException expands every inner exception, and "inner" is left out when
			// there are none. Other exceptions get at most one entry, from InnerException, still
			// wrapped in a list so "inner" has the same shape either way.
			if (exception is AggregateException)
			{
				AggregateException aggregateException = exception as AggregateException;
				var inner = new List<IDictionary>();
				foreach(var e in aggregateException.InnerExceptions) {
					inner.Add(this.GetExtendedStackTrace(e));
				}
				if (inner.Count > 0)
				{
					data["inner"] = inner;
				}
			}
			else if (exception.InnerException != null)
			{
				var inner = new List<IDictionary>();
				inner.Add(this.GetExtendedStackTrace(exception.InnerException));
				data["inner"] = inner;
			}
			return data;
		}
	}
}
