/*
 * Turns an object graph into JSON text by dispatching on each value's type. Serialize chooses
 * dictionary, enumerable or single-value handling, and SerializeSomething sends each nested value
 * to a writer for strings, numbers, enums, collections or reflected objects. Every writer appends
 * to one StringBuilder passed by ref. Each nested call gets recursionLevel minus one, so a deep
 * graph ends in the MaxRecursionLevelReached marker string. Reflected objects list their readable
 * public properties, then their public fields, then a getType entry. Indentation is optional
 * through JsonOptions.Indent, and PreStylize and PostStylize apply it.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Globalization;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore
{
	static class TinyJson
	{
		/// <summary>
		/// Written as a JSON string in place of any object, list or dictionary reached once the
		/// recursion budget is spent.
		/// </summary>
		internal const string MaxRecursionLevelReached = "X-Xamarin-MaxRecursionLevelReached";

        /// <summary>
        /// Maps a regex on a type's full name to a regex on member names to drop. For types whose
        /// full name starts with "Java." or "java.", the value pattern is a negative lookahead, so
        /// it drops every member except those whose names start with StackTrace, stackTrace,
        /// InnerException or Message.
        /// </summary>
        static readonly IDictionary<Regex, Regex> ignorableClassKeysRegexes = new Dictionary<Regex, Regex>
        {
            { new Regex("^[J|j]ava\\..*"), new Regex("^(?!([S|s]tackTrace)|(InnerException)|Message).*") },
        };

		/// <summary>
		/// A maxRecursion of 0 means the default of 16 levels, so a graph with a cycle ends in the
		/// marker too, and a null object yields an empty string rather than "null". Dictionaries
		/// are tested before enumerables because every IDictionary is also IEnumerable.
		/// </summary>
		public static string Serialize(this object obj, uint maxRecursion = 0, JsonOptions options = JsonOptions.None)
		{
			var recurse = maxRecursion == 0 ? 16 : maxRecursion;
			// Preallocates room for one million characters so large reports need fewer buffer
			// growths.
			var builder = new StringBuilder(1000000);

			if (obj == null)
				return "";

			else if (obj is System.Collections.IDictionary)
            {
				TinyJson.SerializeDictionary(ref builder, obj as System.Collections.IDictionary, recurse, 0, options);
            }

			else if (obj is System.Collections.IEnumerable)
            {
				TinyJson.SerializeEnumerable(ref builder, obj as System.Collections.IEnumerable, recurse, 0, options);
            }

			else
            {
				TinyJson.SerializeSomething(ref builder, obj, recurse, 0, options);
            }

			return builder.ToString();
		}

		/// <summary>
		/// Writes preStyle, then two spaces per indent level, and only when Indent is set. Levels
		/// are used up in chunks of three, two or one. For indent 5, 5 % 3 = 2 writes four spaces
		/// and leaves 3; then 3 % 3 = 0 writes six, for ten spaces in all.
		/// </summary>
		private static void PreStylize(ref StringBuilder builder, int indent, JsonOptions options, string preStyle = "")
		{
			if ((options & JsonOptions.Indent) == 0)
				return;

			builder.Append(preStyle);
			while (indent > 0)
				switch(indent % 3)
				{
					case 0:	builder.Append("      ");	indent -= 3;	break;
					case 1:	builder.Append("  ");		indent --;		break;
					case 2:	builder.Append("    ");	indent -= 2;	break;
				}
		}

		private static void PostStylize(ref StringBuilder builder, JsonOptions options, string postStyle = "")
		{
			if ((options & JsonOptions.Indent) == 0)
				return;

			builder.Append(postStyle);
		}

		/// <summary>
		/// Order matters. String, Type, the reflection types and Exception are matched before the
		/// IDictionary and IEnumerable tests, so a nested string comes out as a JSON string and not
		/// as a list of characters, and dictionaries are caught before the general enumerable case.
		/// </summary>
		private static void SerializeSomething(ref System.Text.StringBuilder builder, object value, uint recursionLevel = uint.MaxValue,
		                                       int indent = 0, JsonOptions options = JsonOptions.None)
		{
			if (value == null)
				builder.Append("null");

			else if (value is System.String)
				TinyJson.SerializeString(ref builder, (System.String)value);

            else if (value is System.Type)
                builder.Append("\"" + ((System.Type)value).Name + "\"");

            else if (value is System.Reflection.Assembly)
                builder.Append("\"" + ((System.Reflection.Assembly)value).FullName + "\"");

            else if (value is System.Reflection.Module)
                builder.Append("\"" + ((System.Reflection.Module)value).Name + "\"");

            else if (value is System.Reflection.MethodBase)
                builder.Append("\"" + ((System.Reflection.MethodBase)value).Name + "\"");

            else if (value is DateTime)
                builder.Append("\"" + value + "\"");

            else if (value is byte[])
                builder.Append("\"" + Convert.ToBase64String((byte[])value) + "\"");

            else if (value is Enum)
            {
                // Enums are quoted and written by name through SerializeEnum.
                builder.Append("\"");
				TinyJson.SerializeEnum(ref builder, (Enum)value);
                builder.Append("\"");
            }

            else if (value is Exception)
            {
				// Exceptions are reflected like plain objects, so public properties such as
				// Message and StackTrace become JSON members.
				TinyJson.SerializeObject(ref builder, value, recursionLevel, indent, options);
            }

			else if (value is System.Char)
				TinyJson.SerializeString(ref builder, (char)value);

			else if (value is System.Boolean)
				TinyJson.SerializeBool(ref builder, (bool)value);

			else if (value is System.Int32)
				TinyJson.SerializeNumber(ref builder, (int)value);

			else if (value is System.UInt32)
				TinyJson.SerializeNumber(ref builder, (uint)value);

			else if (value is System.Int64)
				TinyJson.SerializeNumber(ref builder, (long)value);

			else if (value is System.UInt64)
				TinyJson.SerializeNumber(ref builder, (ulong)value);

			// NaN and the infinities, which JSON has no number for, are written as strings.
			else if ((value is System.Single || value is System.Double) && (double.IsNaN(Convert.ToDouble(value)) || double.IsInfinity(Convert.ToDouble(value))))
				TinyJson.SerializeString(ref builder, Convert.ToString(value, CultureInfo.InvariantCulture));

			else if (value is System.Single)
				TinyJson.SerializeNumber(ref builder, (float)value);

			else if (value is System.Double)
				TinyJson.SerializeNumber(ref builder, (double)value);

			else if (value is System.Decimal || value is System.Int16 || value is System.UInt16 || value is System.Byte || value is System.SByte)
				builder.Append(((IFormattable)value).ToString("G", CultureInfo.InvariantCulture));

			else if (value is System.Collections.IDictionary)
				TinyJson.SerializeDictionary(ref builder, value as System.Collections.IDictionary, recursionLevel, indent, options);

			else if (value is System.Collections.IEnumerable)
				TinyJson.SerializeEnumerable(ref builder, value as System.Collections.IEnumerable, recursionLevel, indent, options);

			else
				TinyJson.SerializeObject(ref builder, value, recursionLevel, indent, options);
		}

		/// <summary>
		/// Builds one JSON object from obj by reflection. The recursion check comes first, so at
		/// level 0 an object becomes the marker string; because the level is at least 1 past that
		/// check, recursionLevel - 1 below cannot wrap around. With maxRecursion 2, a child object
		/// is written at level 1, that child's own object members at level 0 become the marker, and
		/// plain values are written at any level.
		/// </summary>
		private static void SerializeObject(ref StringBuilder builder, object obj, uint recursionLevel = uint.MaxValue,
		                                    int indent = 0, JsonOptions options = JsonOptions.None)
		{
			if (obj == null)
			{
				builder.Append("null");
				return;
			}

			if (recursionLevel < 1)
			{
				TinyJson.SerializeString(ref builder, MaxRecursionLevelReached);
				return;
			}

			PreStylize(ref builder, 0, options);

			builder.Append("{");

			PostStylize(ref builder, options, "\n");

			bool first = true;

            // Picks the member-name filter for this type. Entries are walked from last to first
            // and the first match wins, so later entries take precedence.
            Regex ignoreClassRegex = null;
            for (var i = ignorableClassKeysRegexes.Count - 1; i >= 0; i--)
            {
                var entry = ignorableClassKeysRegexes.ElementAt(i);
                if (entry.Key.Match(obj.GetType().FullName).Success)
                {
                    ignoreClassRegex = entry.Value;
                    break;
                }
            }

            var ourType = obj.GetType();

			// Only public instance properties are read; any without a getter, or whose name starts
			// with an underscore, is skipped.
			foreach (var prop in ourType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
                if (!prop.CanRead || prop.Name.StartsWith("_"))
                    continue;

                // A JsonIgnore attribute, inherited ones included, drops the property.
                var attrs = prop.GetCustomAttributes(true);
                var ignore = false;
                foreach (var attr in attrs)
                    if (attr is JsonIgnore)
                    {
                        ignore = true;
                        break;
                    }

                if (ignore)
                    continue;

                // A JsonFieldType whose IgnoredType flags share any bit with
                // Device.DisabledCollectionTypes drops the property, which lets whole data
                // categories be switched off. The lookup is skipped when nothing is disabled.
                var ignoreField = false;
                if (Device.DisabledCollectionTypes != Insights.CollectionTypes.None)
                {
                    var jsonFieldAttr = prop.GetCustomAttributes(true).OfType<JsonFieldType>();
                    foreach (var fieldType in jsonFieldAttr)
                    {
                        if ((fieldType.IgnoredType & Device.DisabledCollectionTypes) != 0)
                            ignoreField = true;
                    }
                }

                if (ignoreField)
                    continue;

                if (ignoreClassRegex != null && ignoreClassRegex.Match(prop.Name).Success)
		        	continue;

				// A separator goes before each member except the first. Any exception while
				// reading or writing the value is caught, and the loop moves on to the next
				// member; the value is read before the separator, so a member that cannot be
				// read leaves none behind.
				try
				{
					var value = prop.GetValue(obj, null);

					if (!first && builder != null)
                    {
						builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
                    }

					var name = prop.Name;

					PreStylize(ref builder, indent+1, options);

					builder.Append("\"" + name + "\": ");
					// Each member value is written with one less recursion level and one more
					// indent level.
					SerializeSomething(ref builder, value, recursionLevel - 1, indent+1, options);

					PostStylize(ref builder, options);

					first = false;
				}
				catch (Exception)
				{
					continue;
				}
			}

			// Public instance fields follow the properties and pass the same underscore,
			// JsonIgnore, disabled-type and class-regex filters. They share the first flag, so
			// separators carry on across both loops.
			foreach (var field in ourType.GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!field.IsPublic || field.Name.StartsWith("_"))
					continue;

				var atts = field.GetCustomAttributes(true);
				var ignore = false;
				foreach (var att in atts)
					if (att is JsonIgnore)
					{
						ignore = true;
						break;
					}

				if (ignore)
					continue;

				if (Device.DisabledCollectionTypes != Insights.CollectionTypes.None)
				{
					var jsonFieldAttr = field.GetCustomAttributes(true).OfType<JsonFieldType>();
					bool ignoreField = false;
					foreach (var fieldType in jsonFieldAttr)
					{
						if ((fieldType.IgnoredType & Device.DisabledCollectionTypes) != 0) 
						{
							ignoreField = true;
						}
					}

					if (ignoreField)
						continue;
				}

                if (ignoreClassRegex != null && ignoreClassRegex.Match(field.Name).Success)
		        	continue;

				try
				{
					if (!first)
                    {
						builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
                    }

					var name = field.Name;
					var value = field.GetValue(obj);

					PreStylize(ref builder, indent+1, options);

					builder.Append("\"" + name + "\": ");
					SerializeSomething(ref builder, value, recursionLevel - 1, indent+1, options);

					PostStylize(ref builder, options);

					first = false;
				}
				catch (Exception)
				{
					continue;
				}
			}

			// A comma goes before getType only when some member was written; an object with no
			// members becomes just {"getType": ...}.
			if (!first)
            {
                builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
            }

			PreStylize(ref builder, indent+1, options);
			// Every reflected object ends with its runtime type's full name under the getType key.
			builder.Append("\"getType\": ");
			// we don't consume recursion depth by ourselves
			SerializeSomething(ref builder, obj.GetType().FullName, uint.MaxValue, 0, JsonOptions.None);
			PostStylize(ref builder, options);

			// In indented mode the closing brace starts a new line at the object's own indent.
			PreStylize(ref builder, indent, options, "\n");

			builder.Append("}");

			PostStylize(ref builder, options);
		}

		/// <summary>
		/// Writes a dictionary key inside the quotes the caller adds. String and char keys are
		/// escaped, and numeric keys go through their ToString. Any other key becomes its escaped
		/// text, a dash and its hash code, so a key that prints as Foo with hash 42 becomes Foo-42.
		/// </summary>
		public static void EscapeKey(ref StringBuilder builder, object key)
		{
			if (key is string || key is char)
				Escape(ref builder, key.ToString());

			else if (key is int || key is long || key is float || key is double || key is byte || key is sbyte ||
				key is decimal || key is uint || key is ulong || key is short || key is ushort)
				builder.Append(key);

			else
				Escape(ref builder, key + "-" + key.GetHashCode());
		}

		/// <summary>
		/// Backslash-escapes the quote, the backslash and the five control characters \r \n \t \b
		/// \f; any other control character becomes \u and its four hex digits, and every other
		/// character is copied unchanged.
		/// </summary>
		public static void Escape(ref StringBuilder builder, string str)
		{
			for (int i = 0; i < str.Length; i++)
				switch (str[i])
				{
					case '\r': 	builder.Append("\\r"); break;
					case '\n': 	builder.Append("\\n"); break;
					case '\t':	builder.Append("\\t"); break;
					case '\b':	builder.Append("\\b"); break;
					case '\f':	builder.Append("\\f"); break;
					case '"':	builder.Append("\\\""); break;
					case '\\':	builder.Append("\\\\"); break;
					default:
						if (str[i] < ' ')
							builder.Append("\\u" + ((int)str[i]).ToString("x4"));
						else
							builder.Append(str[i]);
						break;
				}
		}

		/// <summary>
		/// Reverses Escape by reading characters in pairs. A backslash also consumes the next
		/// character: \n, \r, \t, \b, \f, \" and \\ turn back into their characters, while \s or
		/// any other pair adds nothing. A character in the last position is appended as it is. For
		/// the text a\nb (backslash, n), 'a' is copied, the pair becomes a newline, and 'b' comes
		/// from the last-position branch.
		/// </summary>
		public static string Unescape(string str)
		{
			int len = str.Length;
			var builder = new StringBuilder(len);

			for (int i = 0; i < len; i++)
			{
				if (i == len - 1) {
					builder.Append(str[i]);
					break;
				}

				char c1 = str[i];
				char c2 = str[i + 1];

				switch (c1)
				{
					case '\\':
					{
						switch(c2)
						{
							case '"':	builder.Append("\""); break;
							case '\\':	builder.Append("\\"); break;
                            case 'n':   builder.Append("\n"); break;
                            case 'r':   builder.Append("\r"); break;
                            case 'f':   builder.Append("\f"); break;
                            case 't':   builder.Append("\t"); break;
                            case 'b':   builder.Append("\b"); break;
                            case 's':   break;
						}
						i++;
					}
					break;
					default:
						builder.Append(c1);
						break;
				}
			}

			return builder.ToString();
		}

		private static void SerializeString(ref StringBuilder builder, char str)
		{
			builder.Append("\"");
			Escape(ref builder, str.ToString());
			builder.Append("\"");
		}

		private static void SerializeString(ref StringBuilder builder, string str)
		{
			builder.Append("\"");
			Escape(ref builder, str);
			builder.Append("\"");
		}

		/// <summary>
		/// Every number uses the G format with the invariant culture, so the decimal point is a dot
		/// whatever the device locale.
		/// </summary>
		private static void SerializeNumber(ref StringBuilder builder, float number)
		{
			builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
		}

		private static void SerializeNumber(ref StringBuilder builder, double number)
		{
			builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
		}

		private static void SerializeNumber(ref StringBuilder builder, int number)
		{
			builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
		}

		private static void SerializeNumber(ref StringBuilder builder, uint number)
		{
			builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
		}

		private static void SerializeNumber(ref StringBuilder builder, long number)
		{
			builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
		}

		private static void SerializeNumber(ref StringBuilder builder, ulong number)
		{
			builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
		}

		private static void SerializeBool(ref StringBuilder builder, bool value)
		{
			builder.Append(value ? "true" : "false");
		}

		/// <summary>
		/// Appends the enum's ToString text, which is the member name, or comma-separated names for
		/// a combination of flags.
		/// </summary>
		private static void SerializeEnum(ref StringBuilder builder, Enum value)
		{
			builder.Append(value);
		}

		/// <summary>
		/// Writes a JSON array, with the same recursion cutoff as objects. The size check runs
		/// before each item and trips once size reaches 1025, so at most 1025 items are written and
		/// the rest of a longer sequence is dropped.
		/// </summary>
		private static void SerializeEnumerable(ref StringBuilder builder, System.Collections.IEnumerable enumerator,
		                                  uint recursionLevel = uint.MaxValue, int indent = 0,
		                                  JsonOptions options = JsonOptions.None)
		{
			if (recursionLevel < 1)
            {
				SerializeString(ref builder, MaxRecursionLevelReached);
                return;
            }

			PreStylize(ref builder, 0, options);
			builder.Append("[");
			PostStylize(ref builder, options, "\n");

			var first = true;
			var size = 0;
			foreach (var value in enumerator)
			{
				if (size > 1024)
					break;

				if (!first)
					builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");

				PreStylize(ref builder, indent+1, options);
				SerializeSomething(ref builder, value, recursionLevel - 1, indent+1, options);
				PostStylize(ref builder, options);

				first = false;
				size++;
			}

			PreStylize(ref builder, indent, options, "\n");
			builder.Append("]");
			PostStylize(ref builder, options);
		}

		/// <summary>
		/// Writes a non-generic dictionary as a JSON object. Entries with a null key are skipped,
		/// and each key goes through EscapeKey between quotes.
		/// </summary>
		private static void SerializeDictionary(ref StringBuilder builder, System.Collections.IDictionary dictionary,
		                                  uint recursionLevel = uint.MaxValue, int indent = 0,
		                                  JsonOptions options = JsonOptions.None)
		{
			if (recursionLevel < 1)
            {
				SerializeString(ref builder, MaxRecursionLevelReached);
                return;
            }

			PreStylize(ref builder, 0, options);
			builder.Append("{");
			PostStylize(ref builder, options, "\n");

			var first = true;

			foreach (DictionaryEntry pair in dictionary)
			{
				if (pair.Key == null)
					continue;

				if (!first)
					builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");

				PreStylize(ref builder, indent+1, options);

				builder.Append("\"");
				EscapeKey(ref builder, pair.Key);
				builder.Append("\": ");
				SerializeSomething(ref builder, pair.Value, recursionLevel - 1, indent+1, options);

				PostStylize(ref builder, options);

				first = false;
			}

			PreStylize(ref builder, indent, options, "\n");
			builder.Append("}");
			PostStylize(ref builder, options);
		}

		/// <summary>
		/// Bit flags; Indent is the only one, and it turns on newlines and the two-spaces-per-level
		/// indentation.
		/// </summary>
		[Flags]
		internal enum JsonOptions
		{
			None    = 0,
			Indent	= 1 << 0
		}
	}
}
