/*
 * Contract for asynchronous decryption of bytes, returning plaintext inside an AccessResult.
 */
using ValviTra.Event;
using System.Threading.Tasks;

namespace ValviTra.Encryption
{
    public interface IDecrypt
    {
        Task<AccessResult<byte[]>> DecryptAsync(byte[] encryptedData);
    }
}
