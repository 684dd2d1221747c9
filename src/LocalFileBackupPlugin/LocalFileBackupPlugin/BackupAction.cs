namespace LocalFileBackupPlugin
{
	/// <summary>
	/// The actions that a backup goes through
	/// </summary>
	public enum BackupAction
	{
		/// <summary>
		/// A backup is being taken
		/// </summary>
		Archive,
		/// <summary>
		/// A backup is being restored
		/// </summary>
		Restore
	}
}
