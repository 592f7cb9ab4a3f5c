/*
 * Signs a file for a target by hashing it with SHA-256 and then building, signing and writing a
 * binary record. GetHashSha256 stores the hash in a field, and SignBCUstring reads that field, so
 * the hash call must come first. SignBCUstring packs a 27-byte header, the UTF-16 file name and
 * the hash, signs them with RSA over SHA-256, and writes the result to firmware.ead in the working
 * directory.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BCUsignature
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IMyClass))]
    [ComVisible(true)]
    public class MyClass : IMyClass
    {
        /// <summary>
        /// Shared between the two methods: it is null until GetHashSha256 runs, and SignBCUstring
        /// then fails when it reads its length.
        /// </summary>
        private byte[] Hash_bytes;
        public bool GetHashSha256(string filename)
        {
            SHA256 mySHA256 = SHA256.Create();
            FileStream fileStream = File.OpenRead(filename);
            if (fileStream != null)
            {
                Hash_bytes = mySHA256.ComputeHash(fileStream);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Returns an empty string; its output is the file firmware.ead.
        /// </summary>
        public string SignBCUstring(string name, string OneTime, string AR, string UUID, string Pkey, string PkeyPwd)
        {
            if (PkeyPwd == null)
                PkeyPwd = string.Empty;
            int i;
            // UUID must be 32 hex characters, giving 16 bytes. Any other length becomes all F, and
            // non-hex text makes Convert.ToByte throw.
            string String8Bits = UUID;
            byte[] CertUUID = new byte[16];
            int numberChars = 32;
            byte[] FileName16B = System.Text.Encoding.Unicode.GetBytes(name);
            byte[] Hashsha256 = Hash_bytes;
            // Both lengths are in bytes. A name "a.bin" gives 10 UTF-16 bytes and the hash gives
            // 32, so the array is 27+10+32 = 69 bytes.
            ushort nameLength = (ushort)(FileName16B.Length);
            ushort hashLength = (ushort)(Hashsha256.Length);
            // OneTime must parse to 0..255, or Convert.ToByte throws.
            byte OTP = Convert.ToByte(Convert.ToInt32(OneTime));
            byte[] AuthenticationRequired = BitConverter.GetBytes(Convert.ToInt32(AR));
            byte i_Sign_v = 1;
            byte i_sizeHash = 0;


            // check UUID size, if it is wrong replace UUID with 32 F
            if (!(String8Bits.Length == numberChars))
                String8Bits = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            //Convert String8Bits to array bytes
            for (i = 0; i < numberChars; i += 2)
                CertUUID[i / 2] = Convert.ToByte(String8Bits.Substring(i, 2), 16);
            //build array for the signer
            byte[] FileApp = new byte[6 + (AuthenticationRequired.Length) + 1 + CertUUID.Length + (FileName16B.Length) + (Hashsha256.Length)];
            // BitConverter uses the machine's byte order, which puts the low byte first on
            // little-endian hosts.
            byte[] nameLengthBytes = BitConverter.GetBytes(nameLength);
            byte[] hashLengthBytes = BitConverter.GetBytes(hashLength);
            //Copy data to Signer Application
            FileApp[0] = i_Sign_v;
            FileApp[1] = nameLengthBytes[0];
            FileApp[2] = nameLengthBytes[1];
            FileApp[3] = hashLengthBytes[0];
            FileApp[4] = hashLengthBytes[1];
            FileApp[5] = OTP;
            AuthenticationRequired.CopyTo(FileApp, 6);
            FileApp[6 + (AuthenticationRequired.Length)] = i_sizeHash;
            CertUUID.CopyTo(FileApp, 6 + (AuthenticationRequired.Length) + 1);
            FileName16B.CopyTo(FileApp, 6 + (AuthenticationRequired.Length) + 1 + CertUUID.Length);
            Hashsha256.CopyTo(FileApp, 6 + (AuthenticationRequired.Length) + 1 + CertUUID.Length + (FileName16B.Length));
            // The key is exportable so that its private parameters can be copied into a fresh
            // provider for signing.
            X509Certificate2 pfxKEY = new X509Certificate2(Pkey, PkeyPwd, X509KeyStorageFlags.Exportable);
            RSACryptoServiceProvider privKey = (RSACryptoServiceProvider)pfxKEY.PrivateKey;
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.ImportParameters(privKey.ExportParameters(true));
            // The signature covers the whole array, including the name and the hash.
            byte[] signature = key.SignData(FileApp, "SHA256");
            //Reverse Signature order
            int Sizefile = FileApp.Length - ((FileName16B.Length) + (Hashsha256.Length));
            // Sizefile is the 27-byte header. RcvHash holds the header followed by the signature
            // in reverse byte order; a 256-byte signature gives 283 bytes.
            byte[] RcvHash = new byte[Sizefile + (signature.Length)];
            byte[] BytesToHash = new byte[Sizefile];
            Array.Clear(RcvHash, 0, RcvHash.Length);
            Array.Clear(BytesToHash, 0, BytesToHash.Length);
            System.Buffer.BlockCopy(FileApp, 0, BytesToHash, 0, Sizefile);
            System.Buffer.BlockCopy(FileApp, 0, RcvHash, 0, Sizefile);
            for (i = 0; i < signature.Length; i++)
            {
                RcvHash[Sizefile + i] = signature[(signature.Length) - (i + 1)];
            }
            // Reversed copy of the signature
            byte[] RcvHash_r = new byte[signature.Length];
            Array.Clear(RcvHash_r, 0, RcvHash_r.Length);
            for (i = 0; i < signature.Length; i++)
            {
                RcvHash_r[i] = signature[(signature.Length) - (i + 1)];
            }

            byte[] xml_begin = System.Text.Encoding.Unicode.GetBytes("<BEAM/>");
            // The file is deleted first because Append mode would otherwise add to an existing
            // file.
            if (File.Exists("firmware.ead"))
                File.Delete("firmware.ead");
            using (FileStream fsrec = new FileStream("firmware.ead", FileMode.Append))
            {
                // File layout: name, hash, the UTF-16 "<BEAM/>" marker, then the header with the
                // reversed signature.
                fsrec.Write(FileName16B, 0, FileName16B.Length);
                fsrec.Write(Hashsha256, 0, Hashsha256.Length);
                fsrec.Write(xml_begin, 0, xml_begin.Length);
                fsrec.Write(RcvHash, 0, RcvHash.Length);
            }

            return "";
        }

    }
}
