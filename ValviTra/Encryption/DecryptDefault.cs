/*
 * Opens payloads whose data is AES-encrypted under a per-message key and IV that are themselves
 * RSA-encrypted. GetEncryptDefaultPayload first splits the bytes into those three pieces;
 * DecryptAsync then recovers key and IV with the RSA private key, decrypts the data, and turns any
 * failure along the way, from bad lengths to wrong keys, into a logged Failure result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ValviTra.Event;
using log4net;

namespace ValviTra.Encryption
{
	public class DecryptDefault : IDecrypt
	{
		private readonly RSA _rsa;
		private static readonly ILog log = LogManager.GetLogger(typeof(DecryptDefault));

		public DecryptDefault()
		{
			_rsa = RSA.Create();
		}

		public static DecryptDefault Create(string rSAXML)
		{
			var decrypt = new DecryptDefault();
			// The XML must carry the private parameters, since DecryptAsync calls Decrypt with
			// this key.
			decrypt._rsa.FromXmlString(rSAXML);
			return decrypt;
		}

		public async Task<AccessResult<byte[]>> DecryptAsync(byte[] encryptedData)
		{
			try
			{
				var decryptDefaultPayload = GetEncryptDefaultPayload(encryptedData);

				var encryptedAESKey = decryptDefaultPayload.EncKey;
				var encryptedAESIV = decryptDefaultPayload.EncIV;
				byte[] decryptedAESKey = _rsa.Decrypt(encryptedAESKey, RSAEncryptionPadding.Pkcs1);
				byte[] decryptedAESIV = _rsa.Decrypt(encryptedAESIV, RSAEncryptionPadding.Pkcs1);
				// Aes.Create defaults to CBC with PKCS7 padding, so the recovered IV must be 16
				// bytes.
				ICryptoTransform aes = Aes.Create().CreateDecryptor(decryptedAESKey, decryptedAESIV);
				using (MemoryStream msStream = new MemoryStream())
				{
					using (CryptoStream csStream = new CryptoStream(msStream, aes, CryptoStreamMode.Write))
					{
						// The CryptoStream is disposed before ToArray so its final block, with
						// padding removed, reaches the memory stream.
						await csStream.WriteAsync(decryptDefaultPayload.EncData, 0, decryptDefaultPayload.EncData.Length);
					}

					return AccessResult<byte[]>.Success(msStream.ToArray());
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
				return AccessResult<byte[]>.Failure(err: ex);
			}
		}

		// Structure Definition
		// 4-Byte int for Encrypted AES Key Length 
		// 4-Byte int for Encrypted AES IV Length
		// Encrypted AES Key 
		// Encrypted AES IV 
		// Encrypted Data 
		public static DecryptDefaultPayload GetEncryptDefaultPayload(byte[] encryptedData)
		{
			var decryptDefaultPayload = new DecryptDefaultPayload();
			int offset = 0;
			int offsetincrement = 4;

			offsetincrement = 4;
			byte[] encKeyLengthBytes = encryptedData.AsSpan().Slice(offset, offsetincrement).ToArray();
			offset += offsetincrement;
			// BitConverter reads the length in the machine's byte order, which must match the
			// order it was written in.
			int iEncKeyLength = BitConverter.ToInt32(encKeyLengthBytes, 0);

			offsetincrement = 4;
			byte[] encIVLengthBytes = encryptedData.AsSpan().Slice(offset, offsetincrement).ToArray();
			offset += offsetincrement;
			int iEncIvLength = BitConverter.ToInt32(encIVLengthBytes, 0);

			offsetincrement = iEncKeyLength;
			// With a 2048-bit RSA key both encrypted pieces are 256 bytes: header 0 to 7, key 8 to
			// 263, IV 264 to 519, data from 520 on. Slice throws if a length runs past the array.
			decryptDefaultPayload.EncKey = encryptedData.AsSpan().Slice(offset, offsetincrement).ToArray();
			offset += offsetincrement;

			offsetincrement = iEncIvLength;
			decryptDefaultPayload.EncIV = encryptedData.AsSpan().Slice(offset, offsetincrement).ToArray();
			offset += offsetincrement;

			decryptDefaultPayload.EncData = encryptedData.AsSpan().Slice(offset, encryptedData.Length - offset).ToArray();

			return decryptDefaultPayload;
		}

		public class DecryptDefaultPayload
		{
			public byte[] EncKey { get; internal set; }
			public byte[] EncIV { get; internal set; }
			public byte[] EncData { get; internal set; }
		}
	}
}
