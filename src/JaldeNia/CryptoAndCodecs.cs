/*
 * Hashes a file's bytes into an MD5 hex string, converts text to and from Base64 through UTF-8,
 * and XORs characters or strings with a 16-bit key; each method logs its call first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace JaldeNia
{
	class CryptoAndCodecs
	{
		public static string
			ComputeMD5Checksum(string path)
		{
			Logger.Method(MethodBase.GetCurrentMethod(),
				path);
			using (var fs = System.IO.File.OpenRead(path))
			using (var md5 = new MD5CryptoServiceProvider())
			{
				var fileData = new byte[fs.Length];
				fs.Read(fileData, 0, (int)fs.Length);
				// BitConverter yields pairs like "9E-10"; removing the dashes leaves 32 uppercase
				// hex characters.
				var checkSum = BitConverter.ToString(md5.ComputeHash(fileData)).Replace("-", string.Empty);
				try
				{
					fs.Close();
				}
				catch (Exception x)
				{
					Logger.Exception(MethodBase.GetCurrentMethod(), x);
				}
				return checkSum;
			}
		}
		/// <summary>
		/// XOR is its own inverse, so the same key both encodes and decodes: 'A' (0x41) with key 1
		/// gives '@' (0x40), and again gives 'A'.
		/// </summary>
		public static char EncodeDecrypt(char character, ushort secretKey)
		{
			Logger.Method(MethodBase.GetCurrentMethod(),
				character);
			character ^= (char)secretKey;
			return character;
		}
		public static string
			Base64Encode(string plainText)
		{
			Logger.Method(MethodBase.GetCurrentMethod(),
				plainText);
			var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
			return Convert.ToBase64String(plainTextBytes);
		}
		public static string
			Base64Decode(string base64EncodedData)
		{
			Logger.Method(MethodBase.GetCurrentMethod(),
				base64EncodedData);
			var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
			return Encoding.UTF8.GetString(base64EncodedBytes);
		}
		#region encode

		/// <summary>
		/// XORs each character in turn, so the result keeps str's length; an empty string returns
		/// empty.
		/// </summary>
		public static string EncodeDecrypt(string str, ushort secretKey)
		{
			Logger.Method(MethodBase.GetCurrentMethod());
			var charArray = str.ToArray();
			var newString = "";

			foreach (var letter in charArray)
			{
				var newLetter = (char)(letter ^ secretKey);
				newString += newLetter.ToString();
			}

			return newString;
		}
		#endregion
	}
}
