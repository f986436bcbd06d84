/*
 * Parses a string into a ushort, trying decimal first and hexadecimal only for strings that
 * contain "0x". Also defines the exception used when neither form applies.
 */
using System;
using System.Runtime.Serialization;

namespace ValviTra.Utility
{
    internal class Conversion
    {
        /// <summary>
        /// Digits-only input is parsed as decimal first: "10" gives 10, while "0x10" gives 16.
        /// </summary>
        public static ushort ToUShort(string hexStr)
        {
            if (hexStr is null)
            {
                // With null input, the message begins with nothing, because null concatenates as
                // an empty string.
                throw new ImproperStringFormatException(hexStr + " cannot be parsed as a hexadecimal number.");
            }

            if (hexStr == string.Empty)
            {
                // An empty string is treated as zero rather than as an error.
                return 0;
            }

            // TryParse fails for negative numbers and for values above 65535, so "70000" falls
            // through and, because it has no "0x", ends in the exception below.
            if (ushort.TryParse(hexStr, out var parsedValue))
            {
                return parsedValue;
            }

            if (hexStr.Contains("0x"))
            {
                // Convert accepts a leading 0x in base 16, so "0x1F" gives 31. A value above
                // 0xFFFF throws OverflowException, and other malformed hex throws FormatException
                // rather than the custom exception.
                return Convert.ToUInt16(hexStr, 16);
            }

            // Bare hex digits such as "FF" land here, because only strings containing "0x" reach
            // the hex parse.
            throw new ImproperStringFormatException(hexStr + " cannot be parsed as a hexadecimal number.");
        }
    }

    [Serializable]
    internal class ImproperStringFormatException : Exception
    {
        public ImproperStringFormatException()
        {
        }

        public ImproperStringFormatException(string message) : base(message)
        {
        }

        public ImproperStringFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ImproperStringFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
