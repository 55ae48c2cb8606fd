/*
 * Exception carrying a response string supplied when it is thrown.
 */
using System;

namespace Xamarin.InsightsCore
{
	class WebPostFailed : Exception
	{
		public readonly string Response;

		public WebPostFailed (string response)
		{
			Response = response;
		}
	}
}
