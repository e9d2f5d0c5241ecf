/*
 * Returns PHP md5()-style output: the MD5 hash of the string's UTF-8 bytes as 32 lowercase hex
 * digits.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BRIVABEX.PhpCompatibility.MD5
{
	public class PhpMD5Converter
	{
		public static string MD5(string input)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider();
			Byte[] hash = md5.ComputeHash(encoding.GetBytes(input.ToCharArray()));
			string sHash = "";

			// x2 pads each byte, so 10 becomes "0a".
			foreach (byte h in hash)
				sHash += string.Format("{0:x2}", h);
			return sHash;
		}
	}
}
