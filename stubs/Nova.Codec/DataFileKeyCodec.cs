// Stand-in for the maker's codec library (Nova.Codec.KeyCodec), which can't be had here.
// It encrypts for real with the framework's AES and a key of its own, so packages made with it
// open only with it, not with the maker's library. The SHA-256 of the data, encrypted with it,
// lets DecryptData refuse data that it did not encrypt.
namespace Nova.Codec.KeyCodec {
	using System;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;

	public static class DataFileKeyCodec {
		private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("AutoUpgrade stand-in data file key"));

		public static void EncryptData(byte[] data, ref byte[] encrypted) {
			using (var aes = Aes.Create()) {
				aes.Key = Key;
				var plain = SHA256.Create().ComputeHash(data).Concat(data).ToArray();
				using (var encryptor = aes.CreateEncryptor()) {
					encrypted = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
				}
			}
		}

		public static bool DecryptData(byte[] encrypted, out byte[] data) {
			data = null;
			try {
				using (var aes = Aes.Create()) {
					aes.Key = Key;
					aes.IV = encrypted.Take(16).ToArray();
					using (var decryptor = aes.CreateDecryptor()) {
						var plain = decryptor.TransformFinalBlock(encrypted, 16, encrypted.Length - 16);
						var body = plain.Skip(32).ToArray();
						if (!SHA256.Create().ComputeHash(body).SequenceEqual(plain.Take(32))) {
							return false;
						}
						data = body;
						return true;
					}
				}
			}
			catch (Exception) {
				return false;
			}
		}
	}
}
