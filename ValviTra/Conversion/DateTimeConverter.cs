using Newtonsoft.Json.Converters;

namespace ValviTra.Conversion
{
	/// <summary>
	/// A Newtonsoft JsonConverter for supporting Json equivalent representation of DotNet <see cref="System.DateTime"/>.
	/// </summary>
	public class DateTimeConverter : IsoDateTimeConverter
	{
		/// <summary>
		/// The format is used both when reading and when writing DateTime values.
		/// </summary>
		public DateTimeConverter(string format)
			=> DateTimeFormat = format;
	}
}
