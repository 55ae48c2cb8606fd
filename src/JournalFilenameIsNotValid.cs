/*
 * Exception raised when a journal file name does not fit the expected pattern; it logs the name
 * when built and reports it in Message.
 */
using System;
using System.Xml.Serialization;
using Xamarin.InsightsCore;

namespace Xamarin.InsightsCore
{
	class JournalFilenameIsNotValid : Exception
	{
		private readonly string filename;

		public JournalFilenameIsNotValid(string filename)
		{
			this.filename = filename;
			Device.PlatformServices.LogDebug("Journal filename is not valid: " + filename);
		}

		public override string Message
		{
			get
			{
				return "Could not match against filename: " + filename;
			}
		}
	}
}
