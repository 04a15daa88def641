using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PelreNix.Core;

namespace PelreNix.App;

/// <summary>
/// Keeps the DeepL key in the Windows Credential Manager as a generic credential of the current
/// user. The blob is the UTF-8 JSON of StoredDeepLApiCredential, so the key never reaches the
/// database, a backup or a diagnostics report.
/// </summary>
internal static class WindowsCredentialVault
{
    private const string TargetName = "PelreNix/DeepLApiKey";
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// Null when nothing is stored; any other failure throws a Win32Exception.
    /// </summary>
    public static StoredDeepLApiCredential? Read()
    {
        if (!CredRead(TargetName, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null;
            throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            if (credential.CredentialBlobSize == 0) return null;
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return JsonSerializer.Deserialize<StoredDeepLApiCredential>(blob);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public static void Save(string key, DeepLApiKeyType keyType)
    {
        var blob = JsonSerializer.SerializeToUtf8Bytes(new StoredDeepLApiCredential(key, keyType));
        var buffer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = TargetName,
                CredentialBlobSize = blob.Length,
                CredentialBlob = buffer,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName
            };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Deleting a key that is not stored counts as done.
    /// </summary>
    public static void Delete()
    {
        if (!CredDelete(TargetName, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() is var error and not ErrorNotFound)
            throw new Win32Exception(error);
    }
}
