/*
 * Pins PhpSerializer to PHP's serialize format: lengths in bytes, nested arrays, int and string
 * keys, and null for non-array input. It also covers optional Base64 values, whose byte encoding
 * must match on both sides.
 */
using System;
using System.Collections;
using System.Text;
using BRIVABEX.PhpCompatibility.Serialization;
using Xunit;

namespace BRIVABEX.PhpCompatibility.Tests
{
	public class PhpSerializerTests
	{
		[Fact]
		public void SerializeWritesPhpArrayWithLengthsInBytes()
		{
			Hashtable data = new Hashtable();
			data["מפתח"] = "שלום";
			// Each Hebrew letter is two UTF-8 bytes, so four letters give s:8.
			Assert.Equal("a:1:{s:8:\"מפתח\";s:8:\"שלום\";}", new PhpSerializer().Serialize(data, false));
		}

		[Fact]
		public void SerializeWritesNestedArraysAndIntKeys()
		{
			Hashtable inner = new Hashtable();
			inner[3] = "";
			Hashtable data = new Hashtable();
			data["n"] = inner;
			Assert.Equal("a:1:{s:1:\"n\";a:1:{i:3;s:0:\"\";}}", new PhpSerializer().Serialize(data, false));
			Hashtable values = new Hashtable();
			values[0] = 5;
			values[1] = 1.5;
			values[2] = true;
			values[3] = null;
			String serialized = new PhpSerializer().Serialize(values, false);
			// Hashtable order is unspecified, so the test checks the total length and each pair
			// rather than one exact string.
			Assert.Equal("a:4:{".Length + "i:0;i:5;i:1;d:1.5;i:2;b:1;i:3;N;}".Length, serialized.Length);
			foreach (String pair in new String[] { "i:0;i:5;", "i:1;d:1.5;", "i:2;b:1;", "i:3;N;" })
				Assert.Contains(pair, serialized);
		}

		[Fact]
		public void UnserializeReadsPhpArray()
		{
			PhpSerializer serializer = new PhpSerializer();
			// The key k;" and the value both hold quotes and semicolons, so reading must follow
			// the declared byte count. The letter ש takes two bytes, which gives 5 for the value.
			Hashtable result = serializer.Unserialize("a:3:{i:0;s:5:\"hello\";s:3:\"key\";i:7;s:3:\"k;\"\";s:5:\"ש;\"b\";}", false);
			Assert.Equal(3, result.Count);
			Assert.Equal("hello", result[0]);
			Assert.Equal(7, result["key"]);
			Assert.Equal("ש;\"b", result["k;\""]);
			// A second call on the same serializer must leave the first result untouched, as the
			// count check that follows shows.
			Assert.Single(serializer.Unserialize("a:1:{i:1;s:1:\"x\";}", false));
			Assert.Equal(3, result.Count);
		}

		[Fact]
		public void UnserializeGoesOnAfterNestedArray()
		{
			Hashtable result = new PhpSerializer().Unserialize("a:2:{s:1:\"n\";a:1:{i:1;s:1:\"x\";}i:2;s:1:\"y\";}", false);
			Assert.Equal("x", (result["n"] as Hashtable)[1]);
			Assert.Equal("y", result[2]);
		}

		[Fact]
		public void UnserializeReadsOtherValuesAsEmpty()
		{
			// With the Base64 flag set, booleans, doubles and nulls read back as empty strings.
			Hashtable result = new PhpSerializer().Unserialize("a:4:{i:0;b:1;i:1;d:1.5;i:2;N;i:3;s:0:\"\";}", true);
			Assert.Equal(4, result.Count);
			foreach (DictionaryEntry pair in result)
				Assert.Equal("", pair.Value);
		}

		[Theory]
		[InlineData("")]
		[InlineData("s:1:\"a\";")]
		public void UnserializeGivesNullForNonArray(String serializedData)
		{
			Assert.Null(new PhpSerializer().Unserialize(serializedData, false));
		}

		[Fact]
		public void UnserializeDecodesBase64Values()
		{
			Assert.Equal("שלום", new PhpSerializer().Unserialize("a:1:{s:1:\"k\";s:12:\"16nXnNeV150=\";}", true)["k"]);
			// not UTF-8: the windows-1255 bytes F9 EC E5 ED
			Assert.Equal("שלום", new PhpSerializer().Unserialize("a:1:{i:0;s:8:\"+ezl7Q==\";}", true)[0]);
			// The third argument picks the encoding used to read the decoded bytes.
			Assert.Equal("é", new PhpSerializer().Unserialize("a:1:{i:0;s:4:\"6Q==\";}", true, Encoding.Latin1)[0]);
		}

		[Fact]
		public void SerializedBase64ValuesReadBack()
		{
			Hashtable inner = new Hashtable();
			inner[1] = "שלום";
			Hashtable data = new Hashtable();
			data["n"] = inner;
			data["k"] = "value";
			// Both calls pass Encoding.Unicode. The values are stored as Base64, so the plain text
			// must not appear in the output.
			String serialized = new PhpSerializer().Serialize(data, true, Encoding.Unicode);
			Assert.DoesNotContain("value", serialized);
			Hashtable result = new PhpSerializer().Unserialize(serialized, true, Encoding.Unicode);
			Assert.Equal("value", result["k"]);
			Assert.Equal("שלום", (result["n"] as Hashtable)[1]);
		}
	}
}
