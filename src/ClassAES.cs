using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace teltaRa
{
    /// <summary>
    /// Encrypts firmware with the 16-character key as an AES-128 key, and decrypts it for
    /// programming. x.hex becomes x.credo and x.bin becomes x.credob beside the source; x.credo
    /// decrypts to sfiles/x.heq and x.credob to sfiles/x.biq. An encrypted file is a random 16-byte
    /// IV followed by the CBC cipher text (PKCS7 padding) of a 16-byte marker and the firmware.
    /// The marker tells a wrong key.
    /// </summary>
    public class ClassAES
    {
        static readonly byte[] marker = Encoding.ASCII.GetBytes("credo-firmware-1");

        private string password;
        private string fileName;
        private bool[] probeSelected;
        private ProgrammingThreadCallback callback;
        private ManualResetEvent decryptionDone;

        public ClassAES(string password, string fileName)
        {
            this.password = password;
            this.fileName = fileName;
        }

        /// <summary>
        /// The dialog path's form: it starts a new run, reports failures to the selected probes and
        /// releases that run's slicing step when it ends.
        /// </summary>
        public ClassAES(string password, string fileName, bool[] probeSelected, ProgrammingThreadCallback callback)
            : this(password, fileName)
        {
            this.probeSelected = probeSelected;
            this.callback = callback;
            decryptionDone = ClassProgramming.StartRun();
        }

        /// <summary>
        /// Writes x.credo or x.credob beside the source and returns its path.
        /// </summary>
        public string DoEncryption()
        {
            string output = Path.ChangeExtension(fileName, Path.GetExtension(fileName) == ".hex" ? "credo" : "credob");
            using (Aes aes = CreateAes())
            {
                byte[] firmware = File.ReadAllBytes(fileName);
                byte[] plain = new byte[marker.Length + firmware.Length];
                marker.CopyTo(plain, 0);
                firmware.CopyTo(plain, marker.Length);
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                using (FileStream fs = new FileStream(output, FileMode.Create))
                {
                    fs.Write(aes.IV, 0, aes.IV.Length);
                    fs.Write(cipher, 0, cipher.Length);
                }
            }
            return output;
        }

        /// <summary>
        /// Writes the decrypted file to sfiles/x.heq or sfiles/x.biq. In the dialog path's form a
        /// failure is reported as an error (code 2) to each selected probe instead of being thrown.
        /// </summary>
        public void DoDecryption()
        {
            string output = "sfiles/" + Path.GetFileName(Path.ChangeExtension(fileName, Path.GetExtension(fileName) == ".credob" ? "biq" : "heq"));
            try
            {
                // A file left by an earlier run must not be programmed in place of this one.
                File.Delete(output);
                byte[] data = File.ReadAllBytes(fileName);
                using (Aes aes = CreateAes())
                {
                    byte[] iv = new byte[16];
                    Array.Copy(data, iv, 16);
                    aes.IV = iv;
                    byte[] plain;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    }
                    if (plain.Length < marker.Length || !plain.Take(marker.Length).SequenceEqual(marker))
                    {
                        throw new CryptographicException("Wrong key.");
                    }
                    using (FileStream fs = new FileStream(output, FileMode.Create))
                    {
                        fs.Write(plain, marker.Length, plain.Length - marker.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                if (callback == null)
                {
                    throw;
                }
                Console.WriteLine("Decryption failed.\r" + ex.ToString());
                for (int i = 0; i < 4; i++)
                    if (probeSelected[i])
                    {
                        callback(i, 2, 2, 0);
                    }
            }
            finally
            {
                if (decryptionDone != null)
                {
                    decryptionDone.Set();
                }
            }
        }

        private Aes CreateAes()
        {
            byte[] key = Encoding.UTF8.GetBytes(password ?? "");
            if (key.Length != 16)
            {
                throw new ArgumentException("The key must be 16 characters.");
            }
            Aes aes = Aes.Create();
            aes.Key = key;
            return aes;
        }
    }
}
