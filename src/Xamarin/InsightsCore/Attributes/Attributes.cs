/*
 * Marker attributes for fields and properties: JsonIgnore flags a member, and JsonFieldType
 * records a collection category in its IgnoredType field.
 */
using System;

namespace Xamarin.InsightsCore.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    class JsonIgnore : Attribute
    {
    }

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	class JsonFieldType : Attribute
    {
		public Insights.CollectionTypes IgnoredType;

		public JsonFieldType(Insights.CollectionTypes collectionType)
		{
			IgnoredType = collectionType;
		}
    }
}
