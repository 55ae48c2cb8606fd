/*
 * Event payloads for exceptions, with a DisableInsights flag that defaults to false, and for raw
 * crash blobs tagged with a type string.
 */
using System;

namespace Xamarin.InsightsCore
{
	class PortableUnhandledExceptionEventArgs : EventArgs
	{
		public Exception Exception{ get; set; }
		public bool DisableInsights;

		public PortableUnhandledExceptionEventArgs (Exception exception) : this (exception, false)
		{
		}

		public PortableUnhandledExceptionEventArgs (Exception exception, bool disableInsights)
		{
			Exception = exception;
			this.DisableInsights = disableInsights;
		}

		/// <summary>
		/// Leaves Exception null and DisableInsights false; Exception has a public setter.
		/// </summary>
		public PortableUnhandledExceptionEventArgs ()
		{
		}
	}

	class PortableCrashBlobEventArgs : EventArgs
	{
		public PortableCrashBlobEventArgs (byte[] blob, string type)
		{
			Blob = blob;
			BlobType = type;
		}

		public byte[] Blob{ get; set; }

		public string BlobType{ get; set; }
	}
}
