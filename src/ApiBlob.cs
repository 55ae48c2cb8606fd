/*
 * Pairs a request payload with the endpoint and API revision it is posted to. The payload arrives
 * either as a finished string or as an Envelope whose text is produced the first time DataString
 * is read. Equality, hashing and ToString all use the endpoint, revision and payload text, so the
 * JSON-ignored timestamps never affect whether two blobs match.
 */
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore
{
    class ApiBlob
    {
        public readonly int ApiRevision;
        string dataStringLazyCached;
        public readonly string Endpoint;


        [JsonIgnore]
        public readonly long Timestamp;

        [JsonIgnore]
        public readonly long InTimestampOrder;

        readonly Envelope envelope;

        public string DataString
        {
            get
            {
                // An empty cached string counts as not yet serialized, so each read re-serializes
                // the envelope until it yields non-empty text.
                if (string.IsNullOrEmpty(dataStringLazyCached))
                {
                    dataStringLazyCached = envelope.ToString();
                }
                return dataStringLazyCached;
            }
        }

        /// <summary>
        /// Timestamp and InTimestampOrder keep their default of 0 when built from a string.
        /// </summary>
        public ApiBlob (string endpoint, int apiRevision, string dataString)
        {
            dataStringLazyCached = dataString;
            ApiRevision = apiRevision;
            Endpoint = endpoint;
        }

        public ApiBlob (string endpoint, Envelope dataEnvelope)
        {
            envelope = dataEnvelope;
            Endpoint = endpoint;
            ApiRevision = dataEnvelope.ApiRevision;
            Timestamp = dataEnvelope.Timestamp;
            InTimestampOrder = dataEnvelope.InTimestampOrder;
        }

        /// <summary>
        /// Serializes again even if text is already cached; it needs the envelope constructor,
        /// since it reads envelope.
        /// </summary>
        public void LazyCacheDataString ()
        {
            dataStringLazyCached = envelope.ToString();    
        }

        public override int GetHashCode()
        {
            // Plain concatenation, so endpoint "a", revision 12 and payload "{}" hash the string
            // "a12{}".
            return (Endpoint + ApiRevision + DataString).GetHashCode();
        }
        public override bool Equals(object obj)
        {
            var other = obj as ApiBlob;
            return other != null && other.Endpoint == Endpoint && other.ApiRevision == ApiRevision && other.DataString == DataString;
        }
        public override string ToString()
        {
            return string.Format("{0}({1}): {2}", Endpoint, ApiRevision, DataString);
        }
        public string GetApiPath (string apiKey)
        {
            // Endpoint "x", key "k" and revision 2 give "x?apikey=k&apiRevision=2"; the key is
            // inserted as given.
            return string.Format("{0}?apikey={1}&apiRevision={2}", Endpoint, apiKey, ApiRevision);
        }
    }
}
