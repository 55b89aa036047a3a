using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace CommonNet.Interop
{
    /// <summary>
    /// Unmanaged memory handle
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    internal sealed class SafeUnmanagedMemoryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Creates a new instance of <see cref="SafeUnmanagedMemoryHandle"/> which will
        /// automatically free the memory using <see cref="Marshal.FreeHGlobal"/>.
        /// </summary>
        public SafeUnmanagedMemoryHandle() : base(true)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="SafeUnmanagedMemoryHandle"/> from a previously allocated
        /// unmanaged memory pointer.
        /// <para>
        /// If <paramref name="ownsHandle"/> is set to <c>true</c> the memory will
        /// automatically freed using the <see cref="Marshal.FreeHGlobal"/> command.
        /// </para>
        /// </summary>
        /// <param name="preexistingHandle">The previously allocated unmanaged memory pointer.</param>
        /// <param name="ownsHandle">Specifies ownership of the handle.</param>
        public SafeUnmanagedMemoryHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            base.SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Implementation of the ReleaseHandle contract.
        /// </summary>
        /// <returns>Return <see langword="true"/> on success.</returns>
        protected override bool ReleaseHandle()
        {
            if (handle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(handle);
                handle = IntPtr.Zero;
                return true;
            }

            return false;
        }
    }
}
