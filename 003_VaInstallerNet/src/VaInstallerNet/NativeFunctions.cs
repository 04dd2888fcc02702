/*
 * Declares two stdcall callback signatures with Unicode strings: one reads a named value, and the
 * other writes one. A sequential struct holds them as function pointers, so the pair can be
 * exchanged with native code as a table. IsValid is true only when both pointers are non-null.
 */
using System.Runtime.InteropServices;

namespace VaInstallerNet
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    delegate bool TryGetValueFunc(string name, object args, out object value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    delegate void SetValueFunc(string name, object value);

    /// <summary>The function table exchanged with the native installer in Loader.HandShake.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct NativeFunctions
    {
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public TryGetValueFunc TryGetValue;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        public SetValueFunc SetValue;

        public bool IsValid => TryGetValue != null && SetValue != null;
    }
}
