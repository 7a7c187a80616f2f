/*
 * Encrypts and decrypts byte arrays with the Windows data-protection API, calling crypt32 through
 * P/Invoke. Both directions share Transform, which copies the input into unmanaged memory, makes
 * the call and copies the result back into a managed array.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Atlas.Windows.Licensing;

internal sealed class WindowsLicenseProtection : ILicenseProtection
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint pointer);
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public int Size; public nint Data; }

    public byte[] Protect(byte[] value) => Transform(value, true);
    public byte[] Unprotect(byte[] value) => Transform(value, false);

    private static byte[] Transform(byte[] value, bool protect)
    {
        // Fails before any unmanaged memory is allocated.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows account protection is required.");
        var input = new Blob { Size = value.Length, Data = Marshal.AllocHGlobal(value.Length) };
        var output = default(Blob);
        try
        {
            Marshal.Copy(value, 0, input.Data, value.Length);
            if (!(protect ? CryptProtectData(ref input, "Atlas Windows test license", 0, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output)))
                throw new CryptographicException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
            var result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
        }
        finally
        {
            // Both buffers are zeroed before release so no plaintext stays in freed memory;
            // FreeHGlobal matches AllocHGlobal, while the output allocated by the API goes through
            // LocalFree.
            for (var i = 0; i < input.Size; i++) Marshal.WriteByte(input.Data, i, 0);
            Marshal.FreeHGlobal(input.Data);
            // Skipped when no output buffer was returned.
            if (output.Data != 0)
            {
                for (var i = 0; i < output.Size; i++) Marshal.WriteByte(output.Data, i, 0);
                LocalFree(output.Data);
            }
        }
    }
}
