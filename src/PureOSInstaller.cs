using System.Security.Principal;

namespace QuasaLia
{
    public enum InstallDestinationMode
    {
        SeparatePartition,
        NativeVhd
    }

    public enum StorageSourceKind
    {
        ExistingUnallocated,
        OnlineRelocation,
        SafeShrink,
        NativeVhd
    }
}
