// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// An application that can pause writing its data while a backup is taken
	/// </summary>
	public interface IQuiescable
	{
		/// <summary>
		/// Stops writing data
		/// </summary>
		void Quiesce();
		/// <summary>
		/// Resumes writing data
		/// </summary>
		void DeQuiesce();
	}
}
