/*
 * Holds numeric limits; the journal cap is 1024 * 1024 / 4 = 262,144.
 */
namespace Xamarin.InsightsCore.Resources
{
	internal struct Numbers
	{
		public const int MaxJournalSize = 1024 * 1024 / 4;
	}
}
