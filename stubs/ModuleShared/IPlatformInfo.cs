// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// Tells what the panel runs on
	/// </summary>
	public interface IPlatformInfo
	{
		/// <summary>
		/// The operating system
		/// </summary>
		SupportedOS OS { get; }
	}
}
