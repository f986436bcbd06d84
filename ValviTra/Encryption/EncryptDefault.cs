using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ValviTra.Event;
using log4net;

namespace ValviTra.Encryption
{
	public class EncryptDefault : IEncrypt
	{
		private readonly RSA _rsa;
		private int _aesKeySize;
		private int _aesBlockSize;
		private static readonly ILog log = LogManager.GetLogger(typeof(EncryptDefault));

		private EncryptDefault(RSA rsa, int aesKeySize = 256, int aesBlockSize = 128)
		{
			_rsa = rsa;
			_aesKeySize = aesKeySize;
			_aesBlockSize = aesBlockSize;
		}

		public static EncryptDefault Create(string xml, int aesKeySize, int aesBlockSize)
		{
			var encrypt = new EncryptDefault(RSA.Create(), aesKeySize, aesBlockSize);
			encrypt._rsa.FromXmlString(xml);
			return encrypt;
		}

		public async Task<AccessResult<byte[]>> EncryptAsync(byte[] data)
		{
			try
			{
				var aes = Aes.Create();
				aes.KeySize = _aesKeySize;
				aes.BlockSize = _aesBlockSize;

				// Encrypts the incoming data
				var encryptAes = aes.CreateEncryptor(aes.Key, aes.IV);
				byte[] rawEncryptedData;
				using (var msEncrypt = new MemoryStream())
				{
					using (var csEncrypt = new CryptoStream(msEncrypt, encryptAes, CryptoStreamMode.Write))
					{
						await csEncrypt.WriteAsync(data, 0, data.Length);
					}

					rawEncryptedData = msEncrypt.ToArray();
				}

				// This encrypts the AES session key that whole message (above) was encrypted with
				byte[] encryptedAesKey = _rsa.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1);
				byte[] encryptedAesIV = _rsa.Encrypt(aes.IV, RSAEncryptionPadding.Pkcs1);

				// This Concatenates everything together to finish the final payload
				// Structure Definition
				// 4-Byte int for Encrypted AES Key Length 
				// 4-Byte int for Encrypted AES IV Length
				// Encrypted AES Key 
				// Encrypted AES IV 
				// Encrypted Data 
				using (var msEncrypt = new MemoryStream())
				{
					byte[] encryptedAesKeyLengthBytes = BitConverter.GetBytes(encryptedAesKey.Length);
					byte[] encryptedAesIVLengthBytes = BitConverter.GetBytes(encryptedAesIV.Length);

					await msEncrypt.WriteAsync(encryptedAesKeyLengthBytes, 0, encryptedAesKeyLengthBytes.Length);

					await msEncrypt.WriteAsync(encryptedAesIVLengthBytes, 0, encryptedAesIVLengthBytes.Length);

					await msEncrypt.WriteAsync(encryptedAesKey, 0, encryptedAesKey.Length);
					await msEncrypt.WriteAsync(encryptedAesIV, 0, encryptedAesIV.Length);
					await msEncrypt.WriteAsync(rawEncryptedData, 0, rawEncryptedData.Length);

					return AccessResult<byte[]>.Success(msEncrypt.ToArray());
				}
			}
			catch (Exception e)
			{
				return AccessResult<byte[]>.Failure(err: e);
			}
		}
	}
}
