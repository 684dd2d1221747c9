// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// Creates tasks that run in this process
	/// </summary>
	public class RunningTasksManager : IRunningTasksManager
	{
		/// <inheritdoc/>
		public RunningTask CreateTask(string Name, string Description, bool IsIndeterminate = true, bool IsCancellable = true,
			bool IsHidden = false, RunningTask Parent = null, bool IsAutomatic = false)
		{
			return new RunningTask(Description, IsIndeterminate);
		}
	}
}
