/*
 * Defines the byte-protection contract and its cross-platform fallback. AesProtector derives two
 * 32-byte keys from a machine secret with PBKDF2-SHA256, encrypts with AES in the default CBC
 * mode, then appends an HMAC-SHA256 over the version byte, IV and ciphertext. Unprotect checks the
 * length, version and MAC before it decrypts anything. AtomicFile writes the full payload to a
 * temporary file and then moves it into place.
 */
namespace Peltedex.Client.Net
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Protège longtemps des octets. Sur Windows, DPAPI est utilisé ; ailleurs, une
    /// solution AES/HMAC liée au secret machine prend le relais.
    /// </summary>
    public interface IBytesProtector
    {
        string Name { get; }

        byte[] Protect(byte[] plain);

        byte[] Unprotect(byte[] protectedData);
    }

    /// <summary>
    /// Solution de repli : AES-256 en CBC, puis HMAC-SHA256 sur
    /// l'en-tête et le chiffré. Les clés sont dérivées du secret local stable et non du nom
    /// du fichier, donc copier le fichier sur une autre machine ne le rend pas lisible.
    /// </summary>
    public sealed class AesProtector : IBytesProtector
    {
        /// <summary>
        /// First byte of every payload; Unprotect rejects any other value.
        /// </summary>
        private const byte FormatVersion = 1;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 20000;
        /// <summary>
        /// Changing Salt or Iterations changes the derived keys and makes every existing file
        /// unreadable.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("peltedex.client.secret.v1");
        private readonly byte[] _encryptionKey;
        private readonly byte[] _macKey;

        public AesProtector(string machineSecret)
        {
            if (string.IsNullOrEmpty(machineSecret))
            {
                throw new ArgumentException("Le secret de la machine est vide.", nameof(machineSecret));
            }

            using (var derive = new Rfc2898DeriveBytes(machineSecret, Salt, Iterations, HashAlgorithmName.SHA256))
            {
                // PBKDF2 yields 64 bytes: the first 32 become the AES-256 key and the last 32 the
                // HMAC key.
                byte[] material = derive.GetBytes(64);
                _encryptionKey = new byte[MacSize];
                _macKey = new byte[MacSize];
                Buffer.BlockCopy(material, 0, _encryptionKey, 0, MacSize);
                Buffer.BlockCopy(material, MacSize, _macKey, 0, MacSize);
            }
        }

        public string Name
        {
            get { return "AES-256 + HMAC (repli)"; }
        }

        public byte[] Protect(byte[] plain)
        {
            if (plain == null)
            {
                throw new ArgumentNullException(nameof(plain));
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = _encryptionKey;
                // A fresh random IV on each call makes the same plaintext produce different output
                // each time.
                aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }

                // Layout is [version 1][IV 16][ciphertext][MAC 32]. With the default PKCS7
                // padding, a 5-byte secret gives a 16-byte ciphertext and a 65-byte payload.
                byte[] raw = new byte[1 + IvSize + cipher.Length + MacSize];
                raw[0] = FormatVersion;
                Buffer.BlockCopy(aes.IV, 0, raw, 1, IvSize);
                Buffer.BlockCopy(cipher, 0, raw, 1 + IvSize, cipher.Length);
                // The MAC covers every byte except its own 32-byte slot.
                byte[] mac = ComputeMac(raw, raw.Length - MacSize);
                Buffer.BlockCopy(mac, 0, raw, raw.Length - MacSize, MacSize);
                return raw;
            }
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            // 65 bytes is the smallest valid payload, since padding always produces at least one
            // 16-byte ciphertext block.
            if (protectedData == null || protectedData.Length < 1 + IvSize + 16 + MacSize || protectedData[0] != FormatVersion)
            {
                throw new CryptographicException("Données protégées invalides.");
            }

            // L'absence de différence observable importe davantage ici que la brièveté :
            // une comparaison arrêtée au premier octet différent peut laisser fuiter le MAC.
            byte[] expected = ComputeMac(protectedData, protectedData.Length - MacSize);
            byte[] actual = new byte[MacSize];
            Buffer.BlockCopy(protectedData, protectedData.Length - MacSize, actual, 0, MacSize);
            if (!ConstantTimeEquals(expected, actual))
            {
                throw new CryptographicException("Données protégées altérées ou issues d'une autre machine.");
            }

            var iv = new byte[IvSize];
            Buffer.BlockCopy(protectedData, 1, iv, 0, IvSize);
            // For a 65-byte payload: 65 - 1 - 16 - 32 = 16 bytes of ciphertext.
            int cipherLength = protectedData.Length - 1 - IvSize - MacSize;
            using (Aes aes = Aes.Create())
            {
                aes.Key = _encryptionKey;
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(protectedData, 1 + IvSize, cipherLength);
                }
            }
        }

        private byte[] ComputeMac(byte[] data, int length)
        {
            using (var hmac = new HMACSHA256(_macKey))
            {
                return hmac.ComputeHash(data, 0, length);
            }
        }

        /// <summary>
        /// ORs the XOR of every byte pair without stopping early, so the running time does not
        /// depend on where the first difference occurs.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            int difference = 0;
            for (int i = 0; i < a.Length; i++)
            {
                difference |= a[i] ^ b[i];
            }

            return difference == 0;
        }
    }

    /// <summary>
    /// Écriture par fichier temporaire : on écrit un fichier temporaire complet puis on le renomme.
    /// </summary>
    internal static class AtomicFile
    {
        /// <summary>
        /// Creates the target directory if needed, writes path + ".tmp", deletes any existing
        /// target, then moves the temporary file onto the path. A .tmp file left by an earlier run
        /// is overwritten.
        /// </summary>
        public static void Write(string path, byte[] data)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, data);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temporary, path);
        }
    }
}
