// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// The outcome of an action
	/// </summary>
	public class ActionResult
	{
		/// <summary>
		/// Creates an outcome
		/// </summary>
		/// <param name="Status">Whether the action succeeded</param>
		/// <param name="Reason">Why it failed, if it did</param>
		/// <param name="Result">A value the action returns (not kept by this stand-in)</param>
		/// <param name="Data">Further data (not kept by this stand-in)</param>
		public ActionResult(bool Status, string Reason, object Result, object Data)
		{
			this.Status = Status;
			this.Reason = Reason;
		}

		/// <summary>
		/// Whether the action succeeded
		/// </summary>
		public bool Status { get; protected set; }
		/// <summary>
		/// Why the action failed, if it did
		/// </summary>
		public string Reason { get; protected set; }

		/// <summary>
		/// A successful outcome
		/// </summary>
		public static ActionResult Success => new ActionResult(true, null, null, null);

		/// <summary>
		/// A failed outcome
		/// </summary>
		/// <param name="Reason">Why it failed</param>
		public static ActionResult FailureReason(string Reason) => new ActionResult(false, Reason, null, null);
	}
}
