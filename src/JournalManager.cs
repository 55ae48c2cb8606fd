/*
 * Finds, loads and deletes journal files in the platform directory listing. Only names that match
 * the journal pattern and carry the given API key count, and the one with the smallest timestamp
 * is picked, so journals are handled oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Xamarin.InsightsCore.Resources;
using Xamarin.InsightsCore;

namespace Xamarin.InsightsCore
{
	static class JournalManager
	{
		public static Journal GetOldestJournal(string apiKey)
		{
			var journal = GetOldestJournalFilename(Device.PlatformServices.GetDirectoryListing(), apiKey);

			if (journal == null)
			{
				return null;
			}

			try
			{
				return Journal.FromJournalFilenameMangler(journal);
			}
			catch (Exception)
			{
				// Any failure while reading the file is reported as no journal, the same as when
				// none exists.
				return null;
			}
		}

		public static JournalFilenameMangler GetOldestJournalFilename(IEnumerable<string> listing, string apiKey)
		{
			var filenameMatcher = new Regex(Strings.JournalFilenameMatch);

			// OrderBy is stable, so names with equal timestamps keep listing order; e.g.
			// timestamps 200 and 150 for the key yield the 150 file.
			var journal = listing.Where(filename => filenameMatcher.IsMatch(filename))
					.Where(filename => filenameMatcher.Match(filename).Groups["apikey"].Value == apiKey)
					.OrderBy(filename => Convert.ToInt32(filenameMatcher.Match(filename).Groups["timestamp"].Value))
					.FirstOrDefault();

			if (String.IsNullOrEmpty(journal))
				return null;

			Device.PlatformServices.LogDebug("oldest journal: " + journal);

			return JournalFilenameMangler.MangleFilename(journal);
		}

		public static JournalFilenameMangler GetOldestJournalFilenameFromConfigDirectory(string apiKey)
		{
			return GetOldestJournalFilename(Device.PlatformServices.GetDirectoryListing(), apiKey);
		}

		public static void DeleteJournal(string journalFilename)
		{
			Device.PlatformServices.LogDebug("Deleting Journal: " + journalFilename);
			Device.PlatformServices.DeleteFile(journalFilename);
		}
	}
}
