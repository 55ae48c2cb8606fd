/*
 * Splits a journal file name into timestamp, API key and unique key using the named groups of
 * Strings.JournalFilenameMatch, keeping the full name as JournalName.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	class JournalFilenameMangler
	{
		public String JournalName;
		public int Timestamp;
		public String ApiKey;
		public String UniqueKey;

		public static JournalFilenameMangler MangleFilename(string filename)
		{
			var filenameMatcher = new Regex(Strings.JournalFilenameMatch);

			// Null, empty or non-matching names throw JournalFilenameIsNotValid; a timestamp too
			// long for Int32 makes Convert.ToInt32 throw OverflowException.
			if (String.IsNullOrEmpty(filename) || !filenameMatcher.IsMatch(filename))
			{
				throw new JournalFilenameIsNotValid(filename);
			}

			var match = filenameMatcher.Match(filename);

			return new JournalFilenameMangler
				{
					Timestamp = Convert.ToInt32(match.Groups["timestamp"].Value),
					ApiKey = match.Groups["apikey"].Value,
					UniqueKey = match.Groups["uniquekey"].Value,
					JournalName = filename,
				};
		}
	}
}
