/*
 * Reads and writes a ushort as a hexadecimal JSON string through Newtonsoft; a read error is
 * logged and rethrown as JsonSerializationException, while a write error is only logged.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace ValviTra.Conversion
{
	public class HexStringToUShortConverter : JsonConverter<ushort>
	{
		private static ILog log = LogManager.GetLogger(typeof(HexStringToUShortConverter));
		private static string badValue(object existingValue)
		{
			return string.Format("{0} is not a 2 character hexidecimal representation.", existingValue);
		}

		public override void WriteJson(JsonWriter writer, ushort value, JsonSerializer serializer)
		{
			try
			{
				// X4 pads to four uppercase digits, so 255 is written as "00FF".
				writer.WriteValue(value.ToString("X4"));
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
			return;
		}

		public override ushort ReadJson(JsonReader reader, Type objectType, ushort existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			try
			{
				// HexNumber accepts either letter case without a prefix, so "00ff" and "FF" both
				// give 255; anything above FFFF overflows into the catch.
				return ushort.Parse(reader.Value.ToString(), NumberStyles.HexNumber);
			}
			catch (Exception ex)
			{
				log.Error(ex);
				throw new JsonSerializationException(badValue(reader.Value), ex);
			}
		}
	}
}
