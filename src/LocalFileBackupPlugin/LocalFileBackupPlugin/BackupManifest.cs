using System;
using ModuleShared;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// Describes one backup: what it is, where it is kept and what it holds
	/// </summary>
	public class BackupManifest
	{
		/// <summary>
		/// Creates the manifest of a new backup, with its own Id, the current time and a file name
		/// </summary>
		public BackupManifest()
		{
			this.Id = Guid.NewGuid();
			this.Timestamp = DateTime.UtcNow;
			this.Filename = $"{this.Id}.zip";
		}

		/// <summary>
		/// The backup's unique ID
		/// </summary>
		public Guid Id { get; set; }
		/// <summary>
		/// The backup's name
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// The backup's description
		/// </summary>
		public string Description { get; set; }
		/// <summary>
		/// When the backup was taken (UTC)
		/// </summary>
		public DateTime Timestamp { get; set; }
		/// <summary>
		/// The backup's file name in the store and in the bucket
		/// </summary>
		public string Filename { get; set; }
		/// <summary>
		/// Whether the backup's file is in the local store
		/// </summary>
		public bool StoredLocally { get; set; }
		/// <summary>
		/// Whether the backup's file is in the S3 bucket
		/// </summary>
		public bool StoredRemotely { get; set; }
		/// <summary>
		/// Whether the backup is kept when backups are cycled
		/// </summary>
		public bool Sticky { get; set; }
		/// <summary>
		/// The ID of the backup that this one builds on, if any
		/// </summary>
		public Guid ParentManifest { get; set; }
		/// <summary>
		/// The size of the backed up data, in bytes
		/// </summary>
		public long TotalSizeBytes { get; set; }
		/// <summary>
		/// The OS that the backup was taken on
		/// </summary>
		public SupportedOS SourceOS { get; set; }
		/// <summary>
		/// The SHA1 hash of the backup's file
		/// </summary>
		public string HashSHA1 { get; set; }
		/// <summary>
		/// Whether the backup was taken by a schedule rather than a user
		/// </summary>
		public bool CreatedAutomatically { get; set; }
	}
}
