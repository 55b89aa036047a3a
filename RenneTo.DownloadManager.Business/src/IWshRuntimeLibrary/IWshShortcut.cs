/*
 * Silences compiler warning CS1591 (missing XML documentation on public members) for the rest of
 * the file, because the COM members below carry attributes but no doc comments. Each member's
 * DispId is the number IDispatch::Invoke receives, so renaming a member in C# is harmless but
 * changing a DispId breaks the call; every accessor repeats the DispId of its property.
 * MethodImplOptions.InternalCall marks the bodies as supplied by the runtime's COM interop rather
 * than by managed code, and every string crosses the boundary as a BSTR.
 */
#pragma warning disable 1591

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// COM interface embedded from the WSH type library. The Guid and DispIds must match that
    /// library; it lists only the members the code calls, so it is called through IDispatch by
    /// those DispIds, not by vtable position.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Reflection.DefaultMemberAttribute("FullName")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        /// <summary>
        /// DispId 0 is DISPID_VALUE, the COM default member, which is why DefaultMemberAttribute
        /// names FullName; here it is read-only, with no setter declared.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        string FullName
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            get;
        }

        /// <summary>
        /// Read and write; the In attribute on the setter's parameter marshals the string only from
        /// the caller to the COM object, never back.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1001)]
        string Description
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1001)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1001)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// The jump from 1001 to 1003, and later to 1005, needs no filler members because each call
        /// is looked up by these numbers.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1003)]
        string IconLocation
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1003)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1003)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Values set through these setters stay in the COM object until Save is called.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1005)]
        string TargetPath
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1005)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1005)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Writes the shortcut's current properties to the file at FullName; with a void return,
        /// any failure surfaces as an exception rather than a status value.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2001)]
        void Save();
    }

}
