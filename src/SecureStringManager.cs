/*
 * Turns a string into base64 ciphertext and back using Rijndael in CBC mode, with a 256-bit key
 * derived from a passphrase and an initialization vector that is the same for every call. Decrypt
 * only reverses Encrypt when it gets the same passphrase, because both methods derive the key the
 * same way.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Launcher;

/// <summary>
/// Holds no state; both methods are static and build a new key and cipher object on every call.
/// </summary>
class SecureStringManager
{
    /// <summary>
    /// Sixteen characters, giving the 16 bytes that the default 128-bit block size needs as an IV;
    /// because it never changes, the same plaintext and passphrase always produce the same
    /// ciphertext.
    /// </summary>
    private const string initVector = "tu89geji340t89u2";
    // This constant is used to determine the keysize of the encryption algorithm in bits.
    // We divide this by 8 within the code below to get the equivalent number of bytes.
    private const int keysize = 256;

    /// <summary>
    /// Encrypt a string to be stored as base64 inside project files.
    /// </summary>
    /// <param name="plainText">input string</param>
    /// <param name="passPhrase">password string</param>
    /// <returns>base64 encoded string encrypted with passphrase</returns>
    public static string Encrypt(string plainText, string passPhrase)
    {
        byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
        // With a null salt the derived key depends on the passphrase alone; asking for keysize / 8
        // = 32 bytes gives a 256-bit key.
        PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
        byte[] keyBytes = password.GetBytes(keysize / 8);

        RijndaelManaged symmetricKey = new RijndaelManaged();
        symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
        ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
        // FlushFinalBlock writes the padded last block; without it the final block would be
        // missing from memoryStream. Because of the padding, even an empty string encrypts to one
        // 16-byte block.
        cryptoStream.FlushFinalBlock();
        byte[] cipherTextBytes = memoryStream.ToArray();
        memoryStream.Close();
        cryptoStream.Close();
        return Convert.ToBase64String(cipherTextBytes);
    }

    /// <summary>
    /// Decrypt a byte array with a password string to get string.
    /// </summary>
    /// <param name="cipherText">base64 encoded string</param>
    /// <param name="passPhrase">plain text string</param>
    public static string Decrypt(string cipherText, string passPhrase)
    {
        byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
        // Throws FormatException when cipherText is not valid base64.
        byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
        PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
        // Same derivation as Encrypt, so an equal passphrase reproduces the same 32-byte key.
        byte[] keyBytes = password.GetBytes(keysize / 8);
        RijndaelManaged symmetricKey = new RijndaelManaged();
        symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
        ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
        {
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
            {
                using (MemoryStream textStr = new MemoryStream())
                {
                    // Reading to the end removes the padding; a wrong passphrase or altered
                    // ciphertext usually shows up here as a CryptographicException about invalid
                    // padding.
                    cryptoStream.CopyTo(textStr);
                    return Encoding.UTF8.GetString(textStr.ToArray());
                }
            }
        }
    }
}
