using Ionic.Zlib;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// The plugin's settings, in the sections that the backup provider reads
	/// </summary>
	public class Settings
	{
		/// <summary>
		/// Where backups are stored
		/// </summary>
		public StorageSettings Storage { get; set; } = new StorageSettings();
		/// <summary>
		/// What may be backed up, and how many backups may be kept
		/// </summary>
		public LimitSettings Limits { get; set; } = new LimitSettings();
		/// <summary>
		/// Copying backups to S3 storage
		/// </summary>
		public CloudSettings Cloud { get; set; } = new CloudSettings();

		/// <summary>
		/// What happens when a new backup would break the count or size limits
		/// </summary>
		public enum BackupReplacePolicy
		{
			/// <summary>
			/// The new backup is refused
			/// </summary>
			DoNotReplace,
			/// <summary>
			/// The oldest backup is deleted, if that makes room
			/// </summary>
			ReplaceOldest,
			/// <summary>
			/// The oldest backups are deleted until the total size is under the limit
			/// </summary>
			ReplaceOldestUntilUnderLimit
		}

		/// <summary>
		/// When backups are uploaded to S3
		/// </summary>
		public enum S3UploadMode
		{
			/// <summary>
			/// Only when asked to
			/// </summary>
			Manual,
			/// <summary>
			/// As soon as a backup has been taken
			/// </summary>
			AfterBackup
		}

		/// <summary>
		/// The storage classes that an uploaded backup may be given
		/// </summary>
		public enum S3StorageClasses
		{
			/// <summary>
			/// No storage class is sent; the bucket's default applies
			/// </summary>
			None,
			/// <summary>
			/// S3 Standard
			/// </summary>
			Standard,
			/// <summary>
			/// S3 Intelligent-Tiering
			/// </summary>
			IntelligentTiering,
			/// <summary>
			/// S3 One Zone-Infrequent Access
			/// </summary>
			OneZoneInfrequentAccess,
			/// <summary>
			/// S3 Glacier Flexible Retrieval
			/// </summary>
			Glacier,
			/// <summary>
			/// Snow Family devices
			/// </summary>
			Snow,
			/// <summary>
			/// S3 on Outposts
			/// </summary>
			Outposts,
			/// <summary>
			/// S3 Glacier Instant Retrieval
			/// </summary>
			GlacierInstantRetrieval,
			/// <summary>
			/// S3 Glacier Deep Archive
			/// </summary>
			DeepArchive,
			/// <summary>
			/// S3 Standard-Infrequent Access
			/// </summary>
			StandardInfrequentAccess,
			/// <summary>
			/// S3 Reduced Redundancy
			/// </summary>
			ReducedRedundancy
		}

		/// <summary>
		/// Where backups are stored
		/// </summary>
		public class StorageSettings
		{
			/// <summary>
			/// The backup store's folder; {InstanceName}, {InstanceId} and {ModuleName} are merged into it
			/// </summary>
			public string StorePath { get; set; } = "Backups/{InstanceName}";
		}

		/// <summary>
		/// What may be backed up, and how many backups may be kept
		/// </summary>
		public class LimitSettings
		{
			/// <summary>
			/// Whether .autoExclude files are obeyed as well as .backupExclude files
			/// </summary>
			public bool UseAutomaticExclusions { get; set; } = true;
			/// <summary>
			/// How many folders deep a backup reaches
			/// </summary>
			public int MaxDirectoryTraversalDepth { get; set; } = 8;
			/// <summary>
			/// The most that all local backups together may take, in MB
			/// </summary>
			public int MaxTotalSizeMB { get; set; } = 10240;
			/// <summary>
			/// The most that the data of one backup may take, in MB
			/// </summary>
			public int MaxIndividualSizeMB { get; set; } = 2048;
			/// <summary>
			/// The most local backups that may be kept
			/// </summary>
			public int MaxBackupCount { get; set; } = 10;
			/// <summary>
			/// What happens when a new backup would break the limits
			/// </summary>
			public BackupReplacePolicy ReplacePolicy { get; set; } = BackupReplacePolicy.ReplaceOldest;
			/// <summary>
			/// How hard backups are compressed
			/// </summary>
			public CompressionLevel Compression { get; set; } = CompressionLevel.Default;
		}

		/// <summary>
		/// Copying backups to S3 storage
		/// </summary>
		public class CloudSettings
		{
			/// <summary>
			/// Whether backups may be copied to S3
			/// </summary>
			public bool UseS3Storage { get; set; } = false;
			/// <summary>
			/// When backups are uploaded
			/// </summary>
			public S3UploadMode S3UploadMode { get; set; } = S3UploadMode.Manual;
			/// <summary>
			/// The storage class that uploaded backups are given
			/// </summary>
			public S3StorageClasses S3StorageClass { get; set; } = S3StorageClasses.Standard;
			/// <summary>
			/// The address of the S3 service
			/// </summary>
			public string S3ServiceURL { get; set; } = "https://s3.amazonaws.com";
			/// <summary>
			/// The region that requests are signed for
			/// </summary>
			public string S3AuthenticationRegion { get; set; } = "us-east-1";
			/// <summary>
			/// The access key
			/// </summary>
			public string S3AccessKey { get; set; } = "";
			/// <summary>
			/// The secret key
			/// </summary>
			public string S3SecretKey { get; set; } = "";
			/// <summary>
			/// The bucket that backups are stored in
			/// </summary>
			public string S3BucketName { get; set; } = "";
			/// <summary>
			/// The bucket's name, trimmed and in lower case
			/// </summary>
			public string SanitisedBucketName => this.S3BucketName.Trim().ToLowerInvariant();
		}
	}
}
