/*
 * Envelope at API revision 1 for a user identifier and its traits.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Xamarin.InsightsCore.Json
{
	internal class Identity : Envelope
	{
		public string Identifier;
		public IDictionary<string, string> Traits;

		public Identity(string identifier, IDictionary<string, string> traits) : base(1, identifier)
		{
			Traits = traits;
			Identifier = identifier;
		}

		internal string GetRepresentation()
		{
			// Copies the traits so the reserved identifier key overwrites a same-named trait only
			// in the output; a null Traits makes the Dictionary constructor throw
			// ArgumentNullException.
			var representation = new Dictionary<string, string>(Traits);
			representation["x-xamarin-identifier"] = Identifier;
			return TinyJson.Serialize(representation, 0, TinyJson.JsonOptions.None);
		}
	}
}
