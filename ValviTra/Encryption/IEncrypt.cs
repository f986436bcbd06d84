/*
 * Contract for asynchronous encryption of bytes, returning ciphertext inside an AccessResult.
 */
using ValviTra.Event;
using System.Threading.Tasks;

namespace ValviTra.Encryption
{
    public interface IEncrypt
    {
        Task<AccessResult<byte[]>> EncryptAsync(byte[] data);
    }
}
