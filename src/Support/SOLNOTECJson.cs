/*
 * Reads values from JSON replies whose numbers and flags may come as JSON numbers, booleans or
 * text ("21.5", "1", "true"). Each reader accepts a null token, as a missing key gives, and a JSON
 * null; both give the default or null. With strict true only a token of the reader's own JSON type
 * counts, and with strict false text is read as a number and a number or flag as text.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
	public static class SOLNOTECJson
	{
		/// <summary>
		/// An object or array, with strict false, gives its compact JSON text.
		/// </summary>
		public static string text(this JToken token, string missing, bool strict)
		{
			if ((token == null) || (token.Type == JTokenType.Null)) return missing;
			if (token.Type == JTokenType.String) return (string)token;
			if (strict) return missing;
			if (token is JValue value) return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture);
			return token.ToString(Formatting.None);
		}

		public static double? number(this JToken token, bool strict)
		{
			if ((token == null) || (token.Type == JTokenType.Null)) return null;
			if ((token.Type == JTokenType.Integer) || (token.Type == JTokenType.Float)) return (double)token;
			if (strict || (token.Type != JTokenType.String)) return null;
			if (double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)) return result;
			return null;
		}

		/// <summary>
		/// A number is true when it isn't 0, and text is read as true or false in any case, or as
		/// a number.
		/// </summary>
		public static bool? flag(this JToken token)
		{
			if ((token == null) || (token.Type == JTokenType.Null)) return null;
			if (token.Type == JTokenType.Boolean) return (bool)token;
			if (bool.TryParse(token.text(string.Empty, false).Trim(), out bool result)) return result;
			double? value = token.number(false);
			if (value == null) return null;
			return (value != 0);
		}
	}
}
