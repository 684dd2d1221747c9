// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// Creates the tasks that the panel shows
	/// </summary>
	public interface IRunningTasksManager
	{
		/// <summary>
		/// Creates a task, to be started with RunAsync
		/// </summary>
		/// <param name="Name">The task's name</param>
		/// <param name="Description">What the task is doing</param>
		/// <param name="IsIndeterminate">Whether its progress is unknown at first</param>
		/// <param name="IsCancellable">Whether the user may stop it</param>
		/// <param name="IsHidden">Whether it is kept out of the panel's list</param>
		/// <param name="Parent">The task it is part of, if any</param>
		/// <param name="IsAutomatic">Whether it was started by a schedule rather than a user</param>
		RunningTask CreateTask(string Name, string Description, bool IsIndeterminate = true, bool IsCancellable = true,
			bool IsHidden = false, RunningTask Parent = null, bool IsAutomatic = false);
	}
}
