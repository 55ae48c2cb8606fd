/*
 * Reads and writes whole files through the installed platform services, replacing a file's content
 * on write and decoding it back to text on read. Both sides compress only when the platform
 * supports it. An empty file stands for an empty string, so it is never decompressed.
 * ReadBlobImage parses a file read this way into ApiBlob records using a resource regex, and each
 * operation locks on the file name string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	static class IOWriter
	{
		public static void WriteDiskImage(string fileName, string stringToWrite)
		{
			// A null name is a silent no-op.
			if (fileName == null)
				return;

			lock (fileName) {
				Device.PlatformServices.LogDebug ("writing to " + fileName + ": ");

				try {
					using (Stream fs = Device.PlatformServices.GetFileWriteStreamBlocking(fileName)) {
						// Truncating to zero first makes the write replace all previous content
						// rather than overwrite only its start.
						fs.SetLength (0);
						fs.Flush ();

						Stream outputStream = fs;

						// An empty string skips the wrapper, leaving a zero-length file that
						// ReadDiskImage returns as "" without decompressing.
						if (stringToWrite.Length > 0 && Device.PlatformServices.IsCompressedStreamSupported ())
							outputStream = Device.PlatformServices.GetCompressedStream (fs, Xamarin.InsightsCore.States.CompressionMode.Compress);

						var chars = new UTF8Encoding ().GetBytes (stringToWrite);

						if (chars.Length > 0) {
							outputStream.Write (chars, 0, chars.Length);
							outputStream.Flush ();
						}


						// The using block disposes only fs, so a compression wrapper has to be
						// disposed here.
						if (outputStream != fs)
							outputStream.Dispose ();
					}
				} catch (IOException ioe) {
					// Only IOException is handled: it is logged and then reported with
					// disableInsights set, while other exceptions propagate.
					Device.PlatformServices.LogWarning ("Could not write journal: " + ioe.Message + "\n" + ioe.Serialize ());
					Device.PlatformServices.EmitInternalException (ioe, true);
				}
			}
		}

		internal static string ReadDiskImage (string fileName)
		{
			lock (fileName) {
				Device.PlatformServices.LogDebug("Reading disk image: "+fileName);
				var buffers = new List<byte[]> ();

				try {
					using (Stream file = Device.PlatformServices.GetFileReadStream (fileName).Result) {
						// Mirrors the writer's rule that an empty file means an empty string.
						if (file.Length < 1)
							return "";

						Stream inputStream;

						if (Device.PlatformServices.IsCompressedStreamSupported ()) {
							inputStream = Device.PlatformServices.GetCompressedStream (file, Xamarin.InsightsCore.States.CompressionMode.Decompress);
						} else {
							inputStream = file;
						}

						var buffer = new byte[4096];
						var count = inputStream.Read (buffer, 0, 4096);

						// Read may return fewer than 4096 bytes at any point, so each short chunk
						// is trimmed before it is stored; 10,000 bytes read as 4096, 4096 and 1808
						// total 10,000.
						while (count > 0) {
							if (count < buffer.Length)
								Array.Resize (ref buffer, count);
							buffers.Add (buffer);
							buffer = new byte[4096];
							count = inputStream.Read (buffer, 0, 4096);
						}

						var totalBytesRead = buffers.Sum (chunk => chunk.Length);
						var superBuffer = new byte[totalBytesRead];
						var index = 0;

						foreach (byte[] extractedBuffer in buffers) {
							Buffer.BlockCopy (extractedBuffer, 0, superBuffer, index, extractedBuffer.Length);
							index += extractedBuffer.Length;
						}

						if (inputStream != file)
							inputStream.Dispose ();

						return Encoding.UTF8.GetString (superBuffer, 0, superBuffer.Length);
					}
				} catch {
					return "";
				}
			}
		}

		internal static List<ApiBlob> ReadBlobImage(string fileName)
		{
			lock (fileName) {
				var returnValue = new List<ApiBlob> ();
				// ReadDiskImage locks the same string again, which the monitor allows on one
				// thread. An unreadable file gives "" and so an empty list.
				string fileContents = ReadDiskImage (fileName);

				var regex = new Regex (Strings.JournalDeSerializeMatcher);

				MatchCollection matches = regex.Matches (fileContents);

				foreach (Match blobMatch in matches) {
					try {
						var endPoint = blobMatch.Groups ["endpoint"].Value;
						var revision = Convert.ToInt32 (blobMatch.Groups ["apiRevision"].Value);
						var dataString = TinyJson.Unescape (blobMatch.Groups ["dataString"].Value);

						var blob = new ApiBlob (endPoint, revision, dataString);

						returnValue.Add (blob);
					} catch (Exception) {
						continue;
					}
				}

				return returnValue;
			}
		}
	}
}
