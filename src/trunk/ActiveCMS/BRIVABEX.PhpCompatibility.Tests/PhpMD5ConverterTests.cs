/*
 * Checks that MD5 returns PHP's lowercase hex digest, computed over the string's UTF-8 bytes.
 */
using BRIVABEX.PhpCompatibility.MD5;
using Xunit;

namespace BRIVABEX.PhpCompatibility.Tests
{
	public class PhpMD5ConverterTests
	{
		[Fact]
		public void MD5GivesPhpHexDigestOfUtf8Bytes()
		{
			Assert.Equal("5d41402abc4b2a76b9719d911017c592", PhpMD5Converter.MD5("hello"));
			// The non-ASCII input exercises the byte encoding.
			Assert.Equal("037f8f18b89a943fc03d827d465ab493", PhpMD5Converter.MD5("שלום"));
		}
	}
}
