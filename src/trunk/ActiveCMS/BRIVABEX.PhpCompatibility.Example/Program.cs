/*
 * Shows a round trip: it prints a PHP-style MD5 digest, serializes a nested Hashtable with plain
 * (non-Base64) strings, then unserializes that text and reads the values back.
 */
using System;
using System.Collections;
using BRIVABEX.PhpCompatibility.MD5;
using BRIVABEX.PhpCompatibility.Serialization;

namespace BRIVABEX.PhpCompatibility.Example
{
	public class Program
	{
		public static void Main()
		{
			Console.WriteLine("MD5(\"hello\"): " + PhpMD5Converter.MD5("hello"));

			Hashtable tags = new Hashtable();
			tags[0] = "php";
			Hashtable page = new Hashtable();
			page["title"] = "שלום";
			page["tags"] = tags;
			String serialized = new PhpSerializer().Serialize(page, false);
			Console.WriteLine("Serialize: " + serialized);

			Hashtable result = new PhpSerializer().Unserialize(serialized, false);
			// The nested array comes back as a Hashtable, so it is cast before indexing.
			Console.WriteLine("Unserialize: title = " + result["title"] + ", tags[0] = " + (result["tags"] as Hashtable)[0]);
		}
	}
}
