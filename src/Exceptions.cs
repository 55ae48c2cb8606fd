using System;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Thrown when Insights.Initialize(...) is not called.
	/// </summary>
	class InsightsIsNotInitialized : Exception
	{
		public InsightsIsNotInitialized()
		{
		}
	}

	/// <summary>
	/// Thrown when Insights.Initialize(...) is passed invalid data.
	/// </summary>
	class InvalidInitialization : Exception
	{
		public InvalidInitialization(string message)
			: base(message)
		{
		}
	}

}
