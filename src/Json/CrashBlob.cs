/*
 * Envelope at API revision 1 that carries raw crash bytes together with a string naming their
 * type.
 */
using System.Xml.Serialization;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
	internal class CrashBlob : Envelope
	{
		public byte[] Blob;
		public string BlobType;

		public CrashBlob(string linkedIdentity, byte[] blob, string type) : base(1, linkedIdentity)
		{
			Blob = blob;
			BlobType = type;
		}
	}
}
