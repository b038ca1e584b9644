// Stand-in for NinjaTools, a COM component on Windows: the string encryption that phones and this back end share.
// AES with the SHA-256 of the key text as its key; the random IV, then the cipher text, in Base64.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NinjaTools
{
	public interface NinjaComTools
	{
		string DecryptString(string text, string key);
		string EncryptString(string text, string key);
	}

	public class NinjaComToolsClass : NinjaComTools
	{
		private static Aes CreateAes(string key)
		{
			Aes aes = Aes.Create();
			aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
			return aes;
		}

		public string EncryptString(string text, string key)
		{
			using (Aes aes = CreateAes(key))
			{
				byte[] plain = Encoding.UTF8.GetBytes(text);
				return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray());
			}
		}

		public string DecryptString(string text, string key)
		{
			if (string.IsNullOrEmpty(text)) return "";
			byte[] data = Convert.FromBase64String(text);
			using (Aes aes = CreateAes(key))
			{
				aes.IV = data.Take(16).ToArray();
				return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
			}
		}
	}
}
