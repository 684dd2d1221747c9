using System.Runtime.InteropServices;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// Calls into the C library
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// Linux's struct statx (256 bytes); only the file mode is read
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 256)]
		internal struct StatxBuffer
		{
			/// <summary>
			/// The file's type and permission bits (stx_mode)
			/// </summary>
			[FieldOffset(28)]
			public ushort Mode;
		}

		/// <summary>
		/// Gets a file's status (statx(2))
		/// </summary>
		/// <returns>0 on success, -1 on failure</returns>
		[DllImport("libc", SetLastError = true)]
		internal static extern int statx(int dirfd, string pathname, int flags, uint mask, out StatxBuffer statxbuf);
	}
}
