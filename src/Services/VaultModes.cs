/*
 * Enumerations for how a vault is unlocked, where it is stored, and which Dropbox vault action was
 * chosen.
 */
namespace AuthCodeDesk.Services
{
    public enum VaultProtectionMode
    {
        Password,
        WindowsHello
    }

    public enum VaultStorageKind
    {
        Local,
        DropboxApi
    }
}

namespace AuthCodeDesk
{
    public enum DropboxVaultChoice
    {
        None,
        OpenExisting,
        CreateNew,
        UploadCurrent,
        Download
    }
}
