using System.Runtime.InteropServices;

namespace BraneNia.Cli;

/// <summary>Reads the password of a generic Windows Credential Manager entry; null elsewhere or when absent.</summary>
internal static class WindowsCredentialReader
{
    private const int GenericCredential = 1;

    public static string? ReadPassword(string target)
    {
        if (!OperatingSystem.IsWindows() || !CredRead(target, GenericCredential, 0, out var handle)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            return credential.CredentialBlobSize == 0 ? null
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public nint TargetName;
        public nint Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);
}
