/*
 * Checks a file's Authenticode signature through WinVerifyTrust, then requires the signing
 * certificate's simple name to equal an expected publisher, throwing IOException when either check
 * fails. The file path and the file-info structure are copied into unmanaged memory for the native
 * call and freed in the finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace RENLAVO.Backup.Security
{
    public static class TrustedPublisher
    {
        /// <summary>
        /// The field order and types must stay as they are, because the structure is copied byte
        /// for byte into native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WintrustFileInfo
        {
            public uint Size;
            public nint Path;
            public nint File;
            public nint Subject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TrustData
        {
            public uint Size;
            public nint Policy;
            public nint Client;
            public uint Ui;
            public uint Revocation;
            public uint Choice;
            public nint File;
            public uint Action;
            public nint State;
            public nint Url;
            public uint Flags;
            public uint Context;
            public nint Signature;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Uses a fixed publisher name; the overload below accepts any name.
        /// </summary>
        public static void Verify(string path)
        {
            Verify(path, "Ixrerex Design");
        }

        public static void Verify(string path, string expectedPublisher)
        {
            // The full path is used for the native call, while CreateFromSignedFile below receives
            // the path as given.
            nint filePath = Marshal.StringToCoTaskMemUni(Path.GetFullPath(path));
            WintrustFileInfo info = new()
            {
                Size = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                Path = filePath
            };
            nint unmanaged = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(info, unmanaged, false);
            TrustData data = new()
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                Ui = 2,
                Revocation = 1,
                Choice = 1,
                File = unmanaged,
                Action = 1
            };
            Guid action = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            try
            {
                // Any nonzero result is treated as failure.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0)
                {
                    throw new IOException("Publisher signature verification failed.");
                }
                using X509Certificate signer = X509Certificate.CreateFromSignedFile(path);
                using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(signer.GetRawCertData());
                if (certificate.GetNameInfo(X509NameType.SimpleName, false) != expectedPublisher)
                {
                    throw new IOException("Publisher signature verification failed.");
                }
            }
            finally
            {
                // The same data is passed again with Action set to 2 whatever the outcome, before
                // both unmanaged buffers are freed.
                data.Action = 2;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                Marshal.FreeHGlobal(unmanaged);
                Marshal.FreeCoTaskMem(filePath);
            }
        }
    }
}
