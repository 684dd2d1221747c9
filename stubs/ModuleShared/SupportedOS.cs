// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// The operating systems that the panel runs on
	/// </summary>
	public enum SupportedOS
	{
		/// <summary>
		/// Windows
		/// </summary>
		Windows,
		/// <summary>
		/// Linux
		/// </summary>
		Linux
	}
}
