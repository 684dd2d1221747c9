using System;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// Tells the panel that a backup action started, completed or failed
	/// </summary>
	public class BackupStatusChangeEventArgs : EventArgs
	{
		/// <summary>
		/// Creates the event's arguments
		/// </summary>
		/// <param name="manifest">The backup acted on</param>
		/// <param name="action">The action</param>
		/// <param name="error">Why the action failed, if it did</param>
		public BackupStatusChangeEventArgs(BackupManifest manifest, BackupAction action, string error = null)
		{
			this.Manifest = manifest;
			this.Action = action;
			this.Error = error;
		}

		/// <summary>
		/// The backup acted on
		/// </summary>
		public BackupManifest Manifest { get; }
		/// <summary>
		/// The action
		/// </summary>
		public BackupAction Action { get; }
		/// <summary>
		/// Why the action failed, if it did
		/// </summary>
		public string Error { get; }
	}
}
