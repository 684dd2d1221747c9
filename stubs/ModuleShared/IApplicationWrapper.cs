// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// The application that an instance runs; the plugin calls none of its members
	/// </summary>
	public interface IApplicationWrapper
	{
	}
}
