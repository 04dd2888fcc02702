// Stand-in for the COM interface of Visual Assist's native core (VA_X.dll) type library VaManagedComLib64.
// The core queries the extension's VAManagedComInterop for it; its real IID lives in the native type library.
using System.Runtime.InteropServices;

namespace VaManagedComLib64
{
    [ComVisible(true)]
    [Guid("5E6B1C4A-2F0D-4C8E-9A3B-7D41C2E8F905")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVaManagedComService
    {
        long GetVAManagedViewIUnkPtr(long iUnkIn);

        void GetIncrediBuildVersion(out int major, out int majorRevision, out int minor, out int minorRevision, out int revision);
    }
}
