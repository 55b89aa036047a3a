namespace IWshRuntimeLibrary
{
    /// <summary>
    /// COM interface of the Windows Script Host shell object, called through IDispatch by its
    /// DispIds; only the member the auto-run registration calls.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("41904400-BE18-11D3-A28B-00104BD35090")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        /// <summary>
        /// Returns an IWshShortcut for the .lnk path; nothing is written until its Save.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1002)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object CreateShortcut([System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string PathLink);
    }
}
