/*
 * Checks a file's Authenticode signature by placing a WINTRUST_FILE_INFO for the path in unmanaged
 * memory and pointing a WINTRUST_DATA at it. WinVerifyTrust is then called twice: first to verify,
 * then to release the state that verification left. The first call's status becomes a
 * VerificationResult, and the unmanaged block is freed in every case.
 */
using System.Runtime.InteropServices;

namespace _cyneTia;

/// <summary>
/// Checks a file's embedded Authenticode signature through the Windows trust API (WinVerifyTrust).
/// </summary>
public static class WinTrust
{
    /// <summary>
    /// Only status 0 sets IsValid. IsSigned true with IsValid false means a signature exists but
    /// failed. Both false means no signature, or the trust API is missing.
    /// </summary>
    public class VerificationResult
    {
        public bool IsSigned { get; set; }
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
    }

    private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10;

    private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
    private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;

    /// <summary>
    /// CharSet.Unicode marshals the path as a UTF-16 string pointer inside the unmanaged copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and sizes must match the native layout, because the API reads the fields in
    /// sequence up to cbStruct, which Marshal.SizeOf computes from them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Verifies the file's embedded signature; revocation is checked only when asked. Where the
    /// trust API does not exist, the file counts as not signed, so nothing is trusted.
    /// </summary>
    public static VerificationResult VerifyEmbeddedSignature(string filePath, bool checkRevocation)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
            pcwszFilePath = filePath
        };
        // WINTRUST_DATA takes the file info only as a pointer, so it is copied here and kept until
        // the finally block.
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        try
        {
            // The block is newly allocated and holds no earlier structure, so there is nothing old
            // to free.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = checkRevocation ? 0 : WTD_REVOCATION_CHECK_NONE
            };

            uint status = WinVerifyTrust(new IntPtr(-1), WintrustActionGenericVerifyV2, ref data);
            // The same data is passed by ref, so the state handle the verify call wrote into
            // hWVTStateData reaches the close call; the close call's status is ignored.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), WintrustActionGenericVerifyV2, ref data);

            // Any other nonzero status, for example 0x800B0109, is reported as signed but invalid,
            // with the code as eight upper-case hex digits.
            switch (status)
            {
                case 0:
                    return new VerificationResult { IsSigned = true, IsValid = true };
                case TRUST_E_NOSIGNATURE:
                case TRUST_E_SUBJECT_FORM_UNKNOWN:
                case TRUST_E_PROVIDER_UNKNOWN:
                    return new VerificationResult { ErrorMessage = "File is not signed" };
                default:
                    return new VerificationResult { IsSigned = true, ErrorMessage = $"Signature verification failed (0x{status:X8})" };
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
            // Only the missing DLL or entry point is caught; other exceptions propagate after the
            // finally block.
            return new VerificationResult { ErrorMessage = "Signatures cannot be checked on this system: " + ex.Message };
        }
        finally
        {
            // Frees the unmanaged path string that StructureToPtr allocated, before the block
            // holding it is released.
            Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(pFile);
        }
    }
}
