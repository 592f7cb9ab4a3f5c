using System;
using System.IO;
using BCUsignature;

namespace SignFirmware
{
    // Signs a firmware file as a calling program does and writes firmware.ead in the working directory.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly six arguments, in the order the usage line gives.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: SignFirmware.exe <firmware> <OTP> <AR> <UUID> <key.p12> <password>");
                return 1;
            }
            IMyClass signer;
            Exports.GetClass(out signer);
            // SignBCUstring takes only a file name, so the hash it writes and signs comes from
            // this call.
            signer.GetHashSha256(args[0]);
            signer.SignBCUstring(Path.GetFileName(args[0]), args[1], args[2], args[3], args[4], args[5]);
            Console.WriteLine("firmware.ead written to " + Directory.GetCurrentDirectory());
            return 0;
        }
    }
}
