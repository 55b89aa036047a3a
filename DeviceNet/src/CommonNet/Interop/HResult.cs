/*
 * Windows HRESULT status codes stored as a signed 32-bit enum, grouped as general errors, Win32
 * I/O errors and portable device errors.
 */
namespace CommonNet.Interop
{
	internal enum HResult : int
	{
		S_OK = 0,
		S_FALSE = 1,

		/// <summary>
		/// Codes with the high bit set exceed int.MaxValue, so unchecked keeps their bit pattern
		/// and stores them as negative ints.
		/// </summary>
		E_NOTIMPL = unchecked((int)0x80004001), 
		E_NOINTERFACE = unchecked((int)0x80004002),    
		E_POINTER = unchecked((int)0x80004003),
		E_ABORT = unchecked((int)0x80004004),
		E_FAIL = unchecked((int)0x80004005),
		E_UNEXPECTED = unchecked((int)0x8000FFFF),
		E_ACCESSDENIED = unchecked((int)0x80070005),
		E_HANDLE = unchecked((int)0x80070006),
		E_OUTOFMEMORY = unchecked((int)0x8007000E),    
		E_INVALIDARG = unchecked((int)0x80070057),

		ERROR_READ_FAULT = unchecked((int)0x8007001E),  // (0x1E)
		/// <summary>
		/// This is the bare code 30, while ERROR_READ_FAULT above is the same code in HRESULT form,
		/// so a status in either form can be matched.
		/// </summary>
		ERROR_READ_FAULT2 = 30,  // (0x1E)
		
		ERROR_GEN_FAILURE = unchecked((int)0x8007001F),

		ERROR_WRITE_FAULT = unchecked((int)0x8007001D),  // (0x1D)

		ERROR_DEVICE_UNREACHABLE = unchecked((int)0x80070141),

		E_WPD_DEVICE_ALREADY_OPENED = unchecked((int)0x802A0001),
		E_WPD_DEVICE_NOT_OPEN = unchecked((int)0x802A0002),
		E_WPD_DEVICE_IS_HUNG = unchecked((int)0x802A0006),
		ERROR_OBJECT_NOT_FOUND = unchecked((int)0x800710D8),
	}
}
