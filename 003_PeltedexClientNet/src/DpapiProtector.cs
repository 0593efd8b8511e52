/*
 * Keeps small secrets on disk in encrypted form. DpapiProtector calls the Windows CryptProtectData
 * and CryptUnprotectData functions through P/Invoke, mixing in application entropy.
 * FileSecretStore maps each key to a sanitized .bin file, encrypts and decrypts through whichever
 * IBytesProtector it was given, and writes through AtomicFile. SecretStoreFactory builds the
 * default store: it uses DPAPI only when a probe round-trip succeeds, and otherwise falls back to
 * an AesProtector keyed from the device identifier and company name. A secret that cannot be read
 * is deleted and reported as absent, so callers treat it as never saved.
 */
namespace Peltedex.Client.Net
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Protection réelle et native de Windows, liée au compte utilisateur Windows.
    /// </summary>
    public sealed class DpapiProtector : IBytesProtector
    {
        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN: the call fails instead of showing a prompt to the user.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;
        /// <summary>
        /// The same entropy bytes must be passed when protecting and when unprotecting; data
        /// protected with one entropy value cannot be unprotected with another.
        /// </summary>
        private readonly byte[] _entropy;

        public DpapiProtector(string applicationEntropy)
        {
            // A null or empty argument falls back to a fixed default, so protectors built with
            // null and with "" share the same entropy.
            _entropy = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(applicationEntropy) ? "peltedex" : applicationEntropy);
        }

        public string Name
        {
            get { return "Windows DPAPI"; }
        }

        public byte[] Protect(byte[] plain)
        {
            if (plain == null)
            {
                throw new ArgumentNullException(nameof(plain));
            }

            return Transform(plain, protect: true);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            if (protectedData == null)
            {
                throw new ArgumentNullException(nameof(protectedData));
            }

            return Transform(protectedData, protect: false);
        }

        /// <summary>
        /// Copies the input and the entropy into unmanaged buffers, passes them as DATA_BLOBs, and
        /// copies the buffer allocated by the OS back into a managed array. The finally block frees
        /// all three buffers whether the call succeeded or threw.
        /// </summary>
        private byte[] Transform(byte[] input, bool protect)
        {
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr entropyPtr = IntPtr.Zero;
            var output = new DataBlob();
            try
            {
                // Math.Max(1, ...) keeps the allocation non-zero for an empty input, while cbData
                // stays 0, so the OS still receives an empty blob.
                inputPtr = Marshal.AllocHGlobal(Math.Max(1, input.Length));
                Marshal.Copy(input, 0, inputPtr, input.Length);
                entropyPtr = Marshal.AllocHGlobal(_entropy.Length);
                Marshal.Copy(_entropy, 0, entropyPtr, _entropy.Length);

                var data = new DataBlob { cbData = input.Length, pbData = inputPtr };
                var entropy = new DataBlob { cbData = _entropy.Length, pbData = entropyPtr };
                // Protection stores the description "Peltedex" with the data; unprotection passes
                // IntPtr.Zero for the description out-parameter, so no description is returned.
                bool ok = protect
                    ? CryptProtectData(ref data, "Peltedex", ref entropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output)
                    : CryptUnprotectData(ref data, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output);
                if (!ok)
                {
                    // GetLastWin32Error returns the real failure code only because both imports
                    // declare SetLastError = true.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                // The output buffer is allocated by the OS and must be released with LocalFree
                // rather than FreeHGlobal; on failure pbData stays zero and nothing is freed.
                if (output.pbData != IntPtr.Zero)
                {
                    LocalFree(output.pbData);
                }

                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }

                if (entropyPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entropyPtr);
                }
            }
        }

        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout (byte count, then pointer), so the field order must
        /// not change.
        /// </summary>
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob dataIn,
            string description,
            ref DataBlob optionalEntropy,
            IntPtr reserved,
            IntPtr promptStruct,
            int flags,
            out DataBlob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob dataIn,
            IntPtr description,
            ref DataBlob optionalEntropy,
            IntPtr reserved,
            IntPtr promptStruct,
            int flags,
            out DataBlob dataOut);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr memory);
    }

    /// <summary>
    /// Coffre disque. Même si DPAPI n'est pas disponible, un repli existe
    /// et le nom de la protection réellement utilisée reste visible côté client.
    /// </summary>
    public interface ISecretStore
    {
        /// <summary>
        /// Name of the protector in use, so the client can show whether DPAPI or the AES fallback
        /// is active.
        /// </summary>
        string ProtectionName { get; }

        /// <summary>
        /// Returns false both when the secret is missing and when it cannot be read.
        /// </summary>
        bool TryLoad(string key, out string value);

        /// <summary>
        /// Returns false instead of throwing when writing or encryption fails.
        /// </summary>
        bool Save(string key, string value);

        void Delete(string key);
    }

    public sealed class FileSecretStore : ISecretStore
    {
        private readonly string _directory;
        private readonly IBytesProtector _protector;

        public FileSecretStore(string directory, IBytesProtector protector)
        {
            // Null arguments are rejected here; the directory itself is only created on the first
            // Save, by AtomicFile.
            _directory = directory ?? throw new ArgumentNullException(nameof(directory));
            _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        }

        public string ProtectionName
        {
            get { return _protector.Name; }
        }

        public bool TryLoad(string key, out string value)
        {
            value = null;
            // PathFor runs outside the try, so an empty key throws ArgumentException to the caller
            // instead of returning false.
            string path = PathFor(key);
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return false;
                }

                byte[] protectedData = System.IO.File.ReadAllBytes(path);
                byte[] plain = _protector.Unprotect(protectedData);
                value = System.Text.Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (Exception exception)
            {
                // Un coffre corrompu ou copié d'une autre machine doit échouer sans jeter
                // une exception dans l'interface, et surtout ne doit pas bloquer un login.
                UnityEngine.Debug.LogWarning("[Arkös] Secret « " + key + " » illisible, il est supprimé : " + exception.Message);
                // Removing the file means the next load reports the secret as absent rather than
                // failing again; value stays null.
                SafeDelete(path);
                return false;
            }
        }

        /// <summary>
        /// A null value throws before the try, but an empty key fails inside PathFor within the
        /// try, so it is logged and Save returns false.
        /// </summary>
        public bool Save(string key, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            try
            {
                byte[] plain = System.Text.Encoding.UTF8.GetBytes(value);
                AtomicFile.Write(PathFor(key), _protector.Protect(plain));
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[Arkös] Impossible d'enregistrer le secret « " + key + " » : " + exception.Message);
                return false;
            }
        }

        public void Delete(string key)
        {
            // An empty key throws from PathFor here, because only SafeDelete catches exceptions.
            SafeDelete(PathFor(key));
        }

        private string PathFor(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("La clé est vide.", nameof(key));
            }

            // Pas de caractère issu d'un format utilisateur directement dans le chemin.
            var safe = new System.Text.StringBuilder(key.Length);
            foreach (char c in key)
            {
                safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            }

            return System.IO.Path.Combine(_directory, safe + ".bin");
        }

        /// <summary>
        /// Logs and swallows any failure, so a deletion error never reaches the caller.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[Arkös] Suppression impossible de " + path + " : " + exception.Message);
            }
        }
    }

    public static class SecretStoreFactory
    {
        /// <summary>
        /// DPAPI is kept only if the probe decrypts back to "probe". A mismatch, or an exception
        /// such as the DllNotFoundException raised where crypt32.dll does not exist, falls through
        /// to the AES fallback.
        /// </summary>
        public static ISecretStore CreateDefault()
        {
            string directory = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "secrets");
            try
            {
                // Files written under this entropy value can only be read back by a protector
                // built with the same string.
                var dpapi = new DpapiProtector("peltedex.client.v1");
                // Test réel : on chiffre/déchiffre immédiatement une sonde. DPAPI peut être
                // absent selon le système ou une stratégie locale ; on le vérifie une fois.
                byte[] probePlain = System.Text.Encoding.UTF8.GetBytes("probe");
                byte[] roundTrip = dpapi.Unprotect(dpapi.Protect(probePlain));
                if (System.Text.Encoding.UTF8.GetString(roundTrip) == "probe")
                {
                    return new FileSecretStore(directory, dpapi);
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[Arkös] DPAPI indisponible, repli sur AES : " + exception.Message);
            }

            // If either the device identifier or the company name changes, the derived keys
            // change; existing files then fail the MAC check and are deleted on load.
            string machine = UnityEngine.SystemInfo.deviceUniqueIdentifier + "|" + UnityEngine.Application.companyName;
            return new FileSecretStore(directory, new AesProtector(machine));
        }
    }
}
