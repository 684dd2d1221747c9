// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// The state of a running task
	/// </summary>
	public enum TaskState
	{
		/// <summary>
		/// The task has not ended
		/// </summary>
		Running,
		/// <summary>
		/// The task ended successfully
		/// </summary>
		Completed,
		/// <summary>
		/// The task ended in failure
		/// </summary>
		Failed,
		/// <summary>
		/// The task was stopped before it was done
		/// </summary>
		Stopped
	}
}
