/*
 * Contract for producing an exception's stack trace text, extra report fields and accompanying log
 * entries.
 */
namespace Xamarin.InsightsCore
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Xamarin.InsightsCore.Json;

	internal interface IExceptionProcessor
	{
		string GetStackTrace(Exception exception);

		IDictionary GatherExtraDataForException(Exception exception);

		IEnumerable<Log> GatherLogs();
	}
}
