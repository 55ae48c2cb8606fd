/*
 * Marked obsolete as an error, so any use fails to compile and points to
 * Xamarin.Insights.ReportSeverity.
 */
namespace Xamarin
{
	using System;

	[Obsolete("Use Xamarin.Insights.ReportSeverity instead", true)]
	public enum ReportSeverity
	{
		Warning,
		Error,

    }
}
