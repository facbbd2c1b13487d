/*
 * Defines the two install destination modes as a plain enum.
 */
using System.Security.Principal;

namespace QuasaLia
{
    public enum InstallDestinationMode
    {
        SeparatePartition,
        NativeVhd
    }
}
