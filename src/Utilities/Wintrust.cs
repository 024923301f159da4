/*
 * Asks the Windows WinVerifyTrust function whether a file's embedded signature verifies.
 * CheckSignature checks the path, copies it into unmanaged memory inside a WinTrustFileInfo,
 * marshals that into a block referenced by a WinTrustData, and calls the generic verify action
 * with no UI. The nested using blocks free both unmanaged allocations when the call returns.
 * VerifyEmbeddedSignature reduces the returned code to a bool.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Aggregator.Agent.Core.Utilities
{
    /// <summary>
    /// Verifies certificates
    /// </summary>
    public sealed class Wintrust
    {
        /// <summary>
        /// Passed as the window handle argument: the -1 handle value rather than a real window.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Parsed into a Guid on each call to select the verification action.
        /// </summary>
        const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        /// <summary>
        /// Mirrors the native uint return codes; a code not listed here still comes back as an
        /// unnamed value of this enum.
        /// </summary>
        public enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800B0001,
            ActionUnknown = 0x800B0002,
            SubjectFormUnknown = 0x800B0003,
            SubjectNotTrusted = 0x800B0004,
            FileNotSigned = 0x800B0100,
            SubjectExplicitlyDistrusted = 0x800B0111,
            SignatureOrFileCorrupt = 0x80096010,
            SubjectCertExpired = 0x800B0101,
            SubjectCertificateRevoked = 0x800B010C,
            UntrustedRoot = 0x800B0109
        }

        /// <summary>
        /// The classes passed here are reference types with sequential layout, so each is marshaled
        /// as a pointer to its fields, and LPStruct passes the Guid by pointer.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern WinVerifyTrustResult WinVerifyTrust([In()] IntPtr hwnd, [In(), MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In()] WinTrustData pWVTData);

        /// <summary>
        /// Field order and types must match the native layout, because the native side reads by
        /// offset; StructSize records the marshaled size of this class itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo : IDisposable
        {
            UInt32 StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pszFilePath;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(String _filePath)
            {
                // Allocates an unmanaged copy of the path, which Dispose frees.
                pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
            }

            public void Dispose()
            {
                // Zeroing the pointer makes a second Dispose harmless.
                if (pszFilePath != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pszFilePath);
                    pszFilePath = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Same layout rule as WinTrustFileInfo. Fields without initializers stay zero or null:
        /// RevocationChecks is None, URLReference null and UIContext Execute.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustData : IDisposable
        {
            public void Dispose()
            {
                if (FileInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(FileInfoPtr);
                    FileInfoPtr = IntPtr.Zero;
                }
            }

            UInt32 StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr PolicyCallbackData = IntPtr.Zero;
            IntPtr SIPClientData = IntPtr.Zero;
            WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            WinTrustDataRevocationChecks RevocationChecks;
            WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            IntPtr FileInfoPtr;
            WinTrustDataStateAction StateAction = WinTrustDataStateAction.Ignore;
            IntPtr StateData = IntPtr.Zero;
            String URLReference;
            /// <summary>
            /// Revocation checking starts with RevocationCheckChainExcludeRoot; the constructor may
            /// add DisableMD2andMD4.
            /// </summary>
            WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;
            WinTrustDataUIContext UIContext;
            internal WinTrustData(WinTrustFileInfo _fileInfo)
            {
                // Version 6.1 with a service pack string, or anything above 6.1 such as 6.2 or
                // 10.0, adds the flag; plain 6.1 with an empty service pack and all earlier
                // versions do not.
                if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1 && !String.IsNullOrEmpty(Environment.OSVersion.ServicePack)))
                {
                    ProvFlags |= WinTrustDataProvFlags.DisableMD2andMD4;
                }

                // The unmanaged copy holds the path pointer, not the string itself, so the
                // WinTrustFileInfo must outlive this object; the using blocks dispose them in that
                // order. fDeleteOld is false because the block is freshly allocated.
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(_fileInfo, FileInfoPtr, false);
            }

        }

        /// <summary>
        /// Values count up from 1, so None is 2.
        /// </summary>
        enum WinTrustDataUIChoice : uint
        {
            All = 1,
            None,
            NoBad,
            NoGood
        }

        enum WinTrustDataRevocationChecks : uint
        {
            None = 0,
            WholeChain
        }

        /// <summary>
        /// File is 1, the choice that makes FileInfoPtr the subject.
        /// </summary>
        enum WinTrustDataChoice : uint
        {
            File = 1,
            Catalog,
            Blob,
            Signer,
            Certificate
        }

        /// <summary>
        /// Ignore is 0, so no verification state is kept between calls.
        /// </summary>
        enum WinTrustDataStateAction : uint
        {
            Ignore = 0,
            Verify,
            Close,
            AutoCache,
            AutoCacheFlush
        }

        /// <summary>
        /// Flags combine bitwise into the single ProvFlags field.
        /// </summary>
        [Flags]
        enum WinTrustDataProvFlags : uint
        {
            UseIe4TrustFlag = 0x00000001,
            NoIe4ChainFlag = 0x00000002,
            NoPolicyUsageFlag = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RevocationCheckChainExcludeRoot = 0x00000080,
            SaferFlag = 0x00000100,
            HashOnlyFlag = 0x00000200,
            UseDefaultOsverCheck = 0x00000400,
            LifetimeSigningFlag = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000,
            DisableMD2andMD4 = 0x00002000
        }

        enum WinTrustDataUIContext : uint
        {
            Execute = 0,
            Install = 1
        }

        /// <summary>
        /// This function does the acatual checking. Returns an object of enum type WinVerifyTrustResult 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public WinVerifyTrustResult CheckSignature(string fileName)
        {
            // Empty names throw ArgumentNullException as well as null ones.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (!File.Exists(fileName))
            {
                throw new ArgumentException("Specified file does not exist");
            }

            using (var source = new WinTrustFileInfo(fileName))
            {
                using (var data = new WinTrustData(source))
                {
                    var action = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);

                    // The raw code passes through unchanged; no code is turned into an exception.
                    return WinVerifyTrust(INVALID_HANDLE_VALUE, action, data);
                }
            }
        }

        /// <summary>
        /// Verifies embedded signature. Returns true if verification is a success
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool VerifyEmbeddedSignature(string fileName)
        {
            // Every code other than Success, including unnamed ones, gives false.
            return CheckSignature(fileName) == WinVerifyTrustResult.Success;
        }
    }
}
