// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
using System;
using System.Threading.Tasks;

namespace ModuleShared
{
	/// <summary>
	/// A piece of work that runs in the background, shown to the user with its progress
	/// </summary>
	public class RunningTask : ActionResult
	{
		private Task work = Task.CompletedTask;

		/// <summary>
		/// Creates a task that has not yet run
		/// </summary>
		public RunningTask(string Description, bool IsIndeterminate) : base(true, null, null, null)
		{
			this.Description = Description;
			this.IsIndeterminate = IsIndeterminate;
		}

		/// <summary>
		/// What the task is doing
		/// </summary>
		public string Description { get; set; }
		/// <summary>
		/// Whether the task's progress is unknown
		/// </summary>
		public bool IsIndeterminate { get; set; }
		/// <summary>
		/// How far the task has got
		/// </summary>
		public int ProgressPercent { get; set; }
		/// <summary>
		/// How fast the task is going
		/// </summary>
		public string Speed { get; set; }
		/// <summary>
		/// Whether the user has asked for the task to stop
		/// </summary>
		public bool CancelPending { get; set; }
		/// <summary>
		/// The task's state
		/// </summary>
		public TaskState State { get; private set; } = TaskState.Running;

		/// <summary>
		/// Runs the work in the background; an exception it throws fails the task
		/// </summary>
		/// <param name="work">The work, given this task</param>
		/// <returns>This task</returns>
		public RunningTask RunAsync(Func<RunningTask, Task> work)
		{
			this.work = Task.Run(async () =>
			{
				try
				{
					await work(this);
				}
				catch (Exception e)
				{
					this.End(TaskState.Failed, e.Message);
				}
			});
			return this;
		}

		/// <summary>
		/// Ends the task; the first end is the one that counts
		/// </summary>
		/// <param name="state">How it ended</param>
		/// <param name="reason">Why, if it did not complete</param>
		public void End(TaskState state, string reason = null)
		{
			if (this.State != TaskState.Running)
			{
				return;
			}
			this.State = state;
			this.Status = state == TaskState.Completed;
			this.Reason = reason;
		}

		/// <summary>
		/// Waits until the task's work has returned; at once for a task that never ran
		/// </summary>
		public void Wait() => this.work.Wait();

		/// <summary>
		/// A task that failed before it ran
		/// </summary>
		/// <param name="Reason">Why it failed</param>
		public static new RunningTask FailureReason(string Reason)
		{
			var task = new RunningTask(Reason, false);
			task.End(TaskState.Failed, Reason);
			return task;
		}
	}
}
