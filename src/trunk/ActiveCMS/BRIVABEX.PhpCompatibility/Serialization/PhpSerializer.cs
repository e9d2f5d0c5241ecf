/*
 * Converts between .NET Hashtables and PHP's serialize() text. Serialize walks a Hashtable
 * recursively, appending typed tokens to one string. Unserialize fills a Hashtable by moving a ref
 * cursor through the text, recursing for nested arrays. String lengths are counted in encoded
 * bytes, as in PHP, so both directions take an Encoding (UTF-8 by default).
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace BRIVABEX.PhpCompatibility.Serialization
{
	public class PhpSerializer
	{
		Hashtable storage;
		/// <summary>
		/// Set by each Unserialize call and read by GetStringValue; when true, string values (never
		/// keys) are base64-decoded.
		/// </summary>
		private bool base64Encoded = false;

		public PhpSerializer()
		{
			storage = new Hashtable();
		}

		public Hashtable Unserialize(string serializedData, bool base64Encoded, Encoding innerEncoding)
		{	
			this.base64Encoded = base64Encoded;
			int startPosition = 0;
			// Only text starting with 'a' (an array) is parsed; anything else, including empty
			// input, gives null.
			if (serializedData.Length > 0 && serializedData[startPosition] == 'a')
			{
				storage = new Hashtable();
				// The text before the first '{', such as "a:2:", holds the element count.
				ParseArrayNode(serializedData, ref startPosition, serializedData.IndexOf('{'), storage, innerEncoding);
				return storage;
			}
			else
				return null;
		}

		public Hashtable Unserialize(string serializedData, bool base64Encoded)
		{
			return this.Unserialize(serializedData, base64Encoded, new UTF8Encoding());
		}

		public String Serialize(Hashtable data, bool encodeStringValues, Encoding resultEncoding)
		{
			String result = "";
			this.ParseHashtable(data, ref result, encodeStringValues, resultEncoding);
			return result;
		}
		public String Serialize(Hashtable data, bool encodeStringValues)
		{
			return this.Serialize(data, encodeStringValues, new UTF8Encoding());
		}

		private void ParseHashtable(Hashtable data, ref String content, bool encodeStringValues, Encoding enc)
		{
			content += "a:" + data.Count + ":{";
			foreach (DictionaryEntry pair in data)
			{
				// Int32 keys become i:n; and String keys become s:len:"key"; with len in bytes of
				// enc.
				if (pair.Key.GetType() == typeof(Int32))
					content += "i:" + pair.Key + ";";
				else if (pair.Key.GetType() == typeof(String))
					content += "s:" + enc.GetByteCount(pair.Key.ToString()) + ":\"" + pair.Key.ToString() + "\";";
				if (pair.Value == null)
					content += "N;";
				else if (pair.Value.GetType() == typeof(Hashtable))
					ParseHashtable((pair.Value as Hashtable), ref content, encodeStringValues, enc);
				else if (pair.Value.GetType() == typeof(String))
				{
					// Base64 output is ASCII, so its byte count equals its length.
					String value = encodeStringValues ? Convert.ToBase64String(enc.GetBytes(pair.Value.ToString())) : pair.Value.ToString();
					content += "s:" + enc.GetByteCount(value) + ":\"" + value + "\";";
				}
				else if (pair.Value.GetType() == typeof(Int32))
					content += "i:" + pair.Value + ";";
				else if (pair.Value.GetType() == typeof(Double))
					content += "d:" + ((Double)pair.Value).ToString("R", CultureInfo.InvariantCulture) + ";";
				else if (pair.Value.GetType() == typeof(Boolean))
					content += "b:" + ((Boolean)pair.Value ? 1 : 0) + ";";
			}
			content += "}";
		}

		private void ParseArrayNode(string serializedData, ref int startPosition, int endPosition, Hashtable storage, Encoding enc)
		{
			// Spans from 'a' up to '{', e.g. "a:3:", which GetArrayLength splits on ':' to get 3.
			string parseString = serializedData.Substring(startPosition, endPosition - startPosition);
			int arrayLength = GetArrayLength(parseString);
			startPosition = endPosition + 1;
			for (int i = 0; i < arrayLength; i++)
			{
				object baseKey = null;
				int nextNodeEndPosition = serializedData.IndexOf(';', startPosition);
				if (serializedData[startPosition] == 'i')
				{
					baseKey = GetIntegerValue(serializedData.Substring(startPosition, nextNodeEndPosition - startPosition));
				}
				else if (serializedData[startPosition] == 's')
				{
					nextNodeEndPosition = GetStringNodeEnd(serializedData, startPosition, enc);
					baseKey = GetStringValue(serializedData.Substring(startPosition, nextNodeEndPosition - startPosition), false, enc);
				}
				// Skips the key's ';' so the cursor lands on the value's type letter.
				startPosition = nextNodeEndPosition + 1;
				nextNodeEndPosition = serializedData.IndexOf(';', startPosition);
				if (serializedData[startPosition] == 'a')
				{
					storage[baseKey] = new Hashtable();
					// The recursive call moves startPosition past the nested array's closing '}',
					// so parsing resumes at the next key.
					ParseArrayNode(serializedData, ref startPosition, serializedData.IndexOf('{', startPosition), storage[baseKey] as Hashtable, enc);
				}
				else if (serializedData[startPosition] == 'i')
				{
					storage[baseKey] = GetIntegerValue(serializedData.Substring(startPosition, nextNodeEndPosition - startPosition));
					startPosition = nextNodeEndPosition + 1;
				}
				else if (serializedData[startPosition] == 's')
				{
					// check if base64 encoded
					nextNodeEndPosition = GetStringNodeEnd(serializedData, startPosition, enc);
					storage[baseKey] = GetStringValue(serializedData.Substring(startPosition, nextNodeEndPosition - startPosition), true, enc);
					startPosition = nextNodeEndPosition + 1;
				}
				else
				{
					// Other value types, such as b, d or N, are stored as an empty string and
					// skipped to their ';'.
					storage[baseKey] = "";
					startPosition = nextNodeEndPosition + 1;
				}
			}
			// Steps over this array's closing '}'.
			startPosition = startPosition + 1;
			return;
		}

		private int GetArrayLength(string parseString)
		{
			string[] parts = parseString.Split(':');
			return Convert.ToInt32(parts[1]);
		}

		private int GetStringNodeEnd(string serializedData, int startPosition, Encoding enc)
		{
			// the length is in bytes: the string ends after that many bytes, whatever it holds
			enc = enc == null ? new UTF8Encoding() : enc;
			// For "s:5:\"hello\";" at startPosition 0, the ':' after the length is at 3, so
			// quotePosition is 4, the opening quote.
			int quotePosition = serializedData.IndexOf(':', startPosition + 2) + 1;
			int byteLength = GetIntegerValue(serializedData.Substring(startPosition, quotePosition - startPosition));
			// Every character takes at least one byte, so byteLength characters after the quote
			// cover the string; re-encoding them shows how many characters the first byteLength
			// bytes make.
			byte[] bytes = enc.GetBytes(serializedData.Substring(quotePosition + 1, Math.Min(byteLength, serializedData.Length - quotePosition - 1)));
			// Gives the index of the ';' after the closing quote: 4 + 2 + 5 = 11 for "hello"; a
			// 2-byte "é" adds one character, not two.
			return quotePosition + 2 + enc.GetString(bytes, 0, byteLength).Length;
		}

		private int GetIntegerValue(string parseString)
		{
			string[] parts = parseString.Split(':');
			return Convert.ToInt32(parts[1]);
		}

        private string ConvertToProperEncoding(byte[] bytes)
        {
            string result = "";
            // throwOnInvalidBytes is true, so invalid UTF-8 throws and triggers the fallback
            // below.
            Encoding enc = new UTF8Encoding(false, true);
            // try to get a utf-8 based string, if it fails fall back on php's default encoding - windows-1255
            try
            {
                result = enc.GetString(bytes);
            }
            catch
            {
                // Registering the code pages provider makes windows-1255 available to
                // Encoding.GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                enc = Encoding.GetEncoding("windows-1255");
                result = enc.GetString(bytes);
            }
            return result;
        }

        private string GetStringValue(string parseString, bool isValue, Encoding enc)
		{
			// Drops the closing quote, then splits at the first '"', so parts[1] holds the raw
			// text, e.g. hello from s:5:"hello".
			string[] parts = parseString.Substring(0, parseString.Length - 1).Split(new char[] { '"' }, 2);
            // Non-empty values are decoded only when the base64 flag is set; UTF-8 or null
            // encodings use ConvertToProperEncoding's fallback, others decode with enc.
            return base64Encoded && isValue && parts[1] != "" ?
                enc == null || enc is UTF8Encoding ?
                ConvertToProperEncoding(Convert.FromBase64String(parts[1]))
                    : enc.GetString(Convert.FromBase64String(parts[1])) : parts[1];
        }
	}
}
