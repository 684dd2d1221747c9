using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using ModuleShared;
using Newtonsoft.Json;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using static LocalFileBackupPlugin.Settings;
using static ModuleShared.Utilities;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// Manages the backup store for one instance: zip archives in StorePath, optional copies in an
	/// S3 bucket, and a manifest dictionary keyed by backup Id that is persisted to Backups.json in
	/// the store.
	/// </summary>
	public class BackupProvider
	{
		private IDictionary<Guid, BackupManifest> Manifests;
		private const string ManifestStoreFile = "Backups.json";
		private const string ManifestDataEntryName = "__AMPBackupManifest.ampjson";
		/// <summary>
		/// Compared against FileInfo.Extension, which includes the leading dot. The match is exact
		/// and case-sensitive, so ".LCK" is not ignored.
		/// </summary>
		static readonly string[] IgnoreExtensions = new string[]
		{
			".lck",
			".lock",
			".backupExclude",
			".ampjson",
			".pending",
			".tmp"
		};
		/// <summary>
		/// Matched against the directory name at every level below the source root,
		/// case-sensitively. The root itself is never tested.
		/// </summary>
		static readonly string[] IgnoreDirectories = new string[]
		{
			".trash",
			"temp",
			"backup",
			"backups"
		};
		private readonly IRunningTasksManager tasks;
		private readonly Settings settings;
		private readonly IPluginMessagePusher messages;
		private readonly ILogger log;
		private readonly IPlatformInfo platform;
		private readonly IAMPInstanceInfo instance;
		private readonly IQuiescable app;

		public event EventHandler<BackupStatusChangeEventArgs> BackupActionStarting;
		public event EventHandler<BackupStatusChangeEventArgs> BackupActionComplete;
		public event EventHandler<BackupStatusChangeEventArgs> BackupActionFailed;

		public string StorePath { get; set; }
		public string SourcePath { get; set; }
		private string StoreFile => Path.Combine(this.StorePath, ManifestStoreFile);
		public IReadOnlyList<BackupManifest> BackupList =>
			this.Manifests.Values.OrderByDescending(m => m.Timestamp).ToList().AsReadOnly();

		public string StoragePath => new
		{
			InstanceName = this.instance.InstanceName,
			InstanceId = this.instance.InstanceId,
			ModuleName = this.app?.GetType().Namespace
		}.MergeMembersIntoFormat(settings.Storage.StorePath, false);

		private readonly SemaphoreSlim BackupConcurrencyCheck = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Creates a new BackupDatastore
		/// </summary>
		/// <param name="TargetPath">Path to data to be backed up</param>
		public BackupProvider(Settings settings, string TargetPath, IRunningTasksManager tasks, IPluginMessagePusher messages,
			ILogger log, IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instance)
		{
			this.SourcePath = TargetPath;
			this.tasks = tasks;
			this.settings = settings;
			this.messages = messages;
			this.log = log;
			this.platform = platform;
			this.instance = instance;
			this.app = app as IQuiescable;

			// StorePath must be set before ReadBackupsList, which creates the directory and reads
			// the list file from it.
			this.StorePath = StoragePath;

			ReadBackupsList();
		}

		public void RefreshBackupList() => ReadBackupsList();

		private void ReadBackupsList()
		{
			if (!Directory.Exists(this.StorePath))
			{
				Directory.CreateDirectory(this.StorePath);
			}

			if (File.Exists(this.StoreFile))
			{
				var json = File.ReadAllText(this.StoreFile);
				this.Manifests = JsonConvert.DeserializeObject<Dictionary<Guid, BackupManifest>>(json);
			}
			// Covers both a missing list file and one whose JSON deserialises to null.
			if (this.Manifests == null)
			{
				this.Manifests = new Dictionary<Guid, BackupManifest>();
			}

			// Check for out-of-band backups
			foreach (var manifest in this.Manifests.Values)
			{
				// StoredLocally is recomputed from disk on every read, so the persisted value is
				// not relied on.
				var filePath = Path.Combine(this.StorePath, manifest.Filename);
				manifest.StoredLocally = File.Exists(filePath);
			}

			// Check for orphaned backups
			int added = 0;
			var files = Directory.GetFiles(this.StorePath, "*.zip");
            foreach (var file in files)
            {
                var filename = Path.GetFileName(file);
                // A zip in the store with no manifest entry of the same file name gets its
                // manifest rebuilt from the copy embedded in the archive.
                if (!this.Manifests.Any(m => m.Value.Filename == filename))
				{
					this.log.Info($"Found orphaned backup file {filename} in backup store. Adding...");
					var manifest = GetManifestFromFile(filename);
					if (manifest == null)
					{
						this.log.Warning($"{filename} is missing a manifest entry. Skipping...");
						continue;
					}

					// Add throws if the embedded Id is already present, for example when two
					// archives carry the same manifest.
					this.Manifests.Add(manifest.Id, manifest);
					added++;
				}
            }

			// The list file is only rewritten when orphans were added.
			if (added > 0)
			{
				this.log.Info($"{this.StoragePath} - Added {added} orphaned backups to manifest list.");
				WriteBackupsList();
			}

			this.log.Debug($"Read manifests for {this.Manifests.Count} backups.");
		}

		private enum BackupTierLocation
		{
			Local,
			Remote
		}

		private void SelectTieredBackups(BackupTierLocation location = BackupTierLocation.Local)
		{
			List<BackupTier> tiers = new List<BackupTier>();

			// Define our tiers
			tiers.Add(new BackupTier
			{
				Period = TimeSpan.FromDays(1),
				MaxBackups = 12,
				GetPeriodStart = date => date.Date
			});
			tiers.Add(new BackupTier
			{
				Period = TimeSpan.FromDays(7),
				MaxBackups = 14,
				GetPeriodStart = date => date.Date.AddDays(-(int)date.DayOfWeek)
			});
			tiers.Add(new BackupTier
			{
				Period = TimeSpan.FromDays(28),
				MaxBackups = 14,
				GetPeriodStart = date => date.Date.AddDays(-((date.Day - 1) % 28))
			});
			tiers.Add(new BackupTier
			{
				Period = TimeSpan.FromDays(365),
				MaxBackups = 12,
				GetPeriodStart = date => new DateTime(date.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc)
			});

			// Select backups to keep based on each tier
			HashSet<BackupManifest> keepList = new HashSet<BackupManifest>();

            foreach (var tier in tiers)
            {
				var grouped = Manifests.Values.GroupBy(b => tier.GetPeriodStart(b.Timestamp))
					.Select(g => new
					{
						PeriodStart = g.Key,
						Backups = g.OrderBy(b => b.Timestamp).ToList()
					});

				// Select backups to keep for this period
				foreach (var group in grouped)
				{
					var backups = group.Backups;
					var total = backups.Count;
					// Example: 30 backups with MaxBackups 12 gives interval 2, taking indices 0,
					// 2, 4 and so on.
					var interval = Math.Max(1, total / tier.MaxBackups);
					var i = 0;
					while (i < total)
					{
						// keepList is shared by all tiers, so this cap counts backups kept by
						// earlier tiers as well.
						if (keepList.Count >= tier.MaxBackups)
						{
							break;
						}
						keepList.Add(backups[i]);
						i += interval;
					}
				}
			}

			var deleteList = Manifests.Values.Except(keepList).ToList();
		}

        /// <summary>
        /// Obtains a backup manifest from an existing backup file
        /// </summary>
        /// <param name="filename">The filename of the backup</param>
        /// <returns>The manifest object, or null if a manifest was not found.</returns>
        private BackupManifest GetManifestFromFile(string filename)
		{
			try
			{
			using (var zip = new ZipFile(Path.Combine(this.StorePath, filename)))
			{
				var entry = zip[ManifestDataEntryName];
                if (entry == null)
				{
					// Backup has no manifest information - it cannot be restored.
					this.log.Warning($"Backup {filename} is missing a manifest entry. Skipping...");
					return null;
				}

				var manifest = JsonConvert.DeserializeObject<BackupManifest>(entry.OpenReader().ReadToEnd());
                if (manifest == null)
				{
					this.log.Warning($"Backup {filename} has a corrupt manifest entry. Skipping...");
					return null;
				}

				// Set local availability
				manifest.StoredLocally = true;
                return manifest;
			}
			}
			catch (Exception ex)
			{
				this.log.Warning($"Backup {filename} could not be read: {ex.Message}. Skipping...");
				return null;
			}
		}

		private void PrepareFileListForDirectory(DirectoryInfo Parent, List<FileInfo> FileList, int MaxDepth = 8, RunningTask task = null)
		{
			Stack<DirectoryInfo> DirectoryStack = new Stack<DirectoryInfo>();
			// Depth is the number of path segments. Example: /a/b splits into 3 parts ("", "a",
			// "b"), so /a/b/c/d (5 parts) is depth 2 below it.
			int ParentDepth = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;
			DirectoryStack.Push(Parent);
			while (DirectoryStack.Any())
			{
				// task is read without a null check, so every caller must pass a task despite the
				// default.
				if (task.CancelPending)
					return;
				DirectoryInfo dir = DirectoryStack.Pop();
				int depth = dir.FullName.Split(Path.DirectorySeparatorChar).Length;
				List<Regex> Exclusions = new List<Regex>();

				string MasterExcludeFile = Path.Combine(dir.FullName, ".backupExclude");
				string AutoExcludeFile = Path.Combine(dir.FullName, ".autoExclude");
				if (File.Exists(MasterExcludeFile))
				{
					this.log.Debug($"Found backup exclusion file: {MasterExcludeFile}");
					var BackupIgnoreFile = File.ReadAllLines(MasterExcludeFile);
					Exclusions.AddRange(BackupIgnoreFile.Select(Wildcard.ToRegex));
					this.log.Debug($"Added {Exclusions.Count} exclusions");
					// Empty file and the directory has the file in the root
					if (BackupIgnoreFile.Length == 0 || BackupIgnoreFile.Contains("."))
					{
						// Skip this directory, it's excluded.
						this.log.Debug($"Skipping {dir.FullName} (Empty .backupExclude in root)");
						continue;
					}
				}
				if (File.Exists(AutoExcludeFile) && settings.Limits.UseAutomaticExclusions)
				{
					this.log.Debug($"Found auto exclusion file: {AutoExcludeFile}");
					var AutoIgnoreFile = File.ReadAllLines(AutoExcludeFile);
					Exclusions.AddRange(AutoIgnoreFile.Select(Wildcard.ToRegex));
					this.log.Debug($"Added {AutoIgnoreFile.Count()} auto exclusions");
				}
				// Subdirectories are only queued while within MaxDepth. A directory at exactly
				// MaxDepth+1 still has its files collected but not its children.
				if (depth - ParentDepth <= MaxDepth)
					dir.EnumerateDirectories()
						.Where(d => !Exclusions.Exists(e => e.IsMatch(d.Name)))
						.Where(s => !IgnoreDirectories.Contains(s.Name))
						.ForEach(DirectoryStack.Push);
				FileList.AddRange(dir.EnumerateFiles()
					.Where(f => !Exclusions.Exists(e => e.IsMatch(f.Name)) &&
								!IgnoreExtensions.Contains(f.Extension) &&
								!File.Exists(f.FullName + ".lck")));
			}
		}

		public IEnumerable<FileInfo> BuildFileList(RunningTask task)
		{
			var source = new DirectoryInfo(this.SourcePath);
			List<FileInfo> files = new List<FileInfo>();
			this.PrepareFileListForDirectory(source, files, settings.Limits.MaxDirectoryTraversalDepth, task);
			if (task.CancelPending)
			{
				return Enumerable.Empty<FileInfo>();
			}
			return files;
		}

		public ActionResult RestoreBackup(Guid BackupId)
		{
			if (!this.Manifests.ContainsKey(BackupId))
			{
				return ActionResult.FailureReason("No such backup with this ID exists.");
			}

			var manifest = this.Manifests[BackupId];
			return this.RestoreBackup(manifest);
		}

		public ActionResult RestoreBackup(BackupManifest toRestore, bool deleteFirst = false, RunningTask task = null)
		{
			BackupActionStarting?.InvokeSafe(this, new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore));

			if (task == null)
			{
				task = this.tasks.CreateTask("Restoring Backup", toRestore.Name);
			}
			task.RunAsync(async t => await DoExtractBackup(toRestore, deleteFirst, t));
			return task;
		}

        /// <summary>
        /// Converts the plugin's S3 storage class enum to the AWS SDK's enum
        /// </summary>
        /// <param name="storageClass">The plugin's S3 storage class</param>
        /// <returns>The AWS SDK's S3 storage class</returns>
        public static S3StorageClass ConvertToS3StorageClass(S3StorageClasses storageClass) {
			switch (storageClass)
			{
                // None yields null, which leaves StorageClass unset on the request.
                case S3StorageClasses.None:
                    return null;
                case S3StorageClasses.Standard:
					return S3StorageClass.Standard;
				case S3StorageClasses.IntelligentTiering:
					return S3StorageClass.IntelligentTiering;
				case S3StorageClasses.OneZoneInfrequentAccess:
					return S3StorageClass.OneZoneInfrequentAccess;
				case S3StorageClasses.Glacier:
					return S3StorageClass.Glacier;
				case S3StorageClasses.Snow:
					return S3StorageClass.Snow;
				case S3StorageClasses.Outposts:
					return S3StorageClass.Outposts;
				case S3StorageClasses.GlacierInstantRetrieval:
					return S3StorageClass.GlacierInstantRetrieval;
				case S3StorageClasses.DeepArchive:
					return S3StorageClass.DeepArchive;
				case S3StorageClasses.StandardInfrequentAccess:
					return S3StorageClass.StandardInfrequentAccess;
				case S3StorageClasses.ReducedRedundancy:
					return S3StorageClass.ReducedRedundancy;
				default:
					throw new ArgumentOutOfRangeException(nameof(storageClass), "Unknown storage class");
			}
		}

        private bool BucketPresenceHasBeenChecked = false;

		private async Task<ActionResult> CheckBucketExists()
		{
			// Avoid duplicate checks
			if (BucketPresenceHasBeenChecked) {
				return ActionResult.Success;
			}

			var bucketName = this.settings.Cloud.SanitisedBucketName;

			// One or more letters, digits, dashes or dots. Because IgnoreCase is set, upper-case
			// letters also match. An empty name fails.
			if (!Regex.IsMatch(bucketName, "^[a-z0-9\\-\\.]+$", RegexOptions.IgnoreCase))
			{
				return ActionResult.FailureReason($"The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and dashes (-).");
			}

			var s3 = GetS3Client();
			try
			{
				// Bucket names are compared case-insensitively against the account's bucket list.
				var bucket = (await s3.ListBucketsAsync()).Buckets.Find(b => b.BucketName.ToLowerInvariant() == bucketName.ToLowerInvariant());
				if (bucket == null) // Bucket doesn't exist
				{
					PutBucketRequest request = new PutBucketRequest
					{
						BucketName = bucketName
					};
					await s3.PutBucketAsync(request);
				}

				BucketPresenceHasBeenChecked = true;
				return ActionResult.Success;
			}
			catch (Exception e)
			{
				this.log.WriteException(e);
				return ActionResult.FailureReason($"{e.Message}");
			}
		}

		private async Task<ActionResult> VerifyBucketFiles()
		{
			// Only continue if we're using S3
			if (!this.settings.Cloud.UseS3Storage)
			{
				return ActionResult.Success;
			}

			// Ensure the bucket exists
			var checkBucket = CheckBucketExists();
			await checkBucket;
			if (!checkBucket.Result.Status)
			{
				return checkBucket.Result;
			}

			var s3 = GetS3Client();
			try
			{
				string bucketName = this.settings.Cloud.SanitisedBucketName;
				var listRequest = new ListObjectsV2Request
				{
					BucketName = bucketName
				};

				var response = await s3.ListObjectsV2Async(listRequest);

				// Only archive keys are kept. The ".zip.manifest" sidecar keys end in ".manifest"
				// and drop out here.
				var bucketFiles = response.S3Objects
					.Where(o => o.Key.EndsWith(".zip"))
                    .Select(o => o.Key)
					.ToList();

				// List of manifests which are also stored remotely
				List<string> remoteManifestFiles = this.Manifests.Values
					.Where(m => m.StoredRemotely)
					.Select(m => m.Filename)
					.ToList();

				// Files in the bucket which are not in the manifest
				List<string> filesNotInManifest = bucketFiles.Except(remoteManifestFiles).ToList();

				// Manifest entries for files which are not in the bucket
				List<string> filesInManifestNotInBucket = remoteManifestFiles.Except(bucketFiles).ToList();

				// Mark backups which are now back in the bucket
				this.Manifests.Values.Where(m => !m.StoredRemotely && bucketFiles.Exists(b => b == m.Filename)).ToList()
					.ForEach(r => r.StoredRemotely = true);

				// Fetch manifests for backups which are in the bucket but not the manifest
				if (filesNotInManifest.Any())
				{
					this.log.Info($"Found {filesNotInManifest.Count} files in the bucket that are not in the manifest. Downloading manifest files...");
					foreach (var missing in filesNotInManifest)
					{
						var request = new GetObjectRequest
						{
							BucketName = bucketName,
							Key = (missing + ".manifest")
						};

						try {
							var manifestResponse = await s3.GetObjectAsync(request);
							using (var reader = new StreamReader(manifestResponse.ResponseStream))
							{
								var manifest = JsonConvert.DeserializeObject<BackupManifest>(await reader.ReadToEndAsync());
								if (manifest == null)
								{
									this.log.Warning($"Failed to parse manifest for {missing}. Skipping...");
									continue;
								}
								manifest.StoredRemotely = true;
								manifest.StoredLocally = false;
								// If the Id already exists, Add throws. The catch below then logs
								// it as a failed download.
								this.Manifests.Add(manifest.Id, manifest);
							}
						}
						catch (System.Exception e) {
							this.log.Warning($"Failed to download manifest for {missing}. Skipping...");
							this.log.WriteException(e);
						}
						
					}
				}

				// Update manifest entries for backups which are in the manifest but not the bucket
				if (filesInManifestNotInBucket.Any())
				{
					this.log.Info($"Found {filesInManifestNotInBucket.Count} files in the manifest that are not in the bucket. Updating manifest entries...");
					foreach (var missing in filesInManifestNotInBucket)
					{
						var manifest = this.Manifests.Values.FirstOrDefault(m => m.Filename == missing);
						if (manifest == null)
						{
							this.log.Warning($"Failed to find manifest for {missing}. Skipping...");
							continue;
						}

						manifest.StoredRemotely = false;

						// An entry that is now neither local nor remote has nothing behind it and
						// is dropped.
						if (!manifest.StoredLocally && !manifest.StoredRemotely)
						{
							this.log.Info($"Deleting manifest for {missing} as it is not stored locally or remotely.");
							this.Manifests.Remove(manifest.Id);
						}
					}
				}

				// The list is written even when nothing changed.
				WriteBackupsList();
				return ActionResult.Success;
			}
			finally
			{
				s3?.Dispose();
			}
		}

		public void Init()
		{
			// The task is not awaited, so Init returns at once and the outcome only shows in the
			// log and manifests.
			Task.Run(() => VerifyBucketFiles());
		}

        /// <summary>
        /// Uploads a backup to S3 storage
        /// </summary>
        /// <param name="ToArchive">The ID of hte backup to upload</param>
        /// <param name="RemoveLocalCopy">Whether to remove the local copy after uploading</param>
        /// <returns>The task running the upload action</returns>
		public RunningTask UploadToS3(Guid ToArchive, bool RemoveLocalCopy = false)
		{
            if (!this.settings.Cloud.UseS3Storage)
            {
                return RunningTask.FailureReason("S3 Backups are not enabled.");
            }

			if (!this.Manifests.ContainsKey(ToArchive))
			{
				return RunningTask.FailureReason("No such backup with this ID exists.");
			}

			var toArchive = this.Manifests[ToArchive];

			// Only a backup that is local and not yet remote can be uploaded.
			if (toArchive.StoredRemotely) {
				return RunningTask.FailureReason("This backup is already stored remotely and cannot be archived.");
            }

			if (!toArchive.StoredLocally) {
				return RunningTask.FailureReason("This backup is not stored locally and cannot be archived.");
            }

			var bucketName = this.settings.Cloud.SanitisedBucketName;

			if (!Regex.IsMatch(bucketName, "^[a-z0-9\\-\\.]+$", RegexOptions.IgnoreCase))
			{
				return RunningTask.FailureReason($"The bucket name must only contain letters (a-Z), numbers (0-9), periods (.) and dashes (-).");
            }

			// Perform our work on another thread and ensure we dispose of our client
			var task = this.tasks.CreateTask("Uploading Backup to S3", toArchive.Name, false, true);
			task.RunAsync(async (t) => {
				try
				{
					// Ensure the bucket exists first
					var checkBucket = CheckBucketExists();
					await checkBucket;
					if (!checkBucket.Result.Status)
					{
						t.End(TaskState.Failed, checkBucket.Result.Reason);
						return;
					}

					this.log.Activity($"Uploading backup {toArchive.Name} to S3.");

					using (var s3 = GetS3Client())
					{
						string FileToUpload = Path.Combine(this.StorePath, toArchive.Filename);
						TransferUtilityUploadRequest request = new TransferUtilityUploadRequest
						{
							ContentType = "application/octet-stream",
							BucketName = bucketName,
							FilePath = FileToUpload,
							Key = toArchive.Filename,
							CannedACL = S3CannedACL.Private,
							PartSize = 5L * 1024 * 1024,
							StorageClass = BackupProvider.ConvertToS3StorageClass(this.settings.Cloud.S3StorageClass)
						};
						request.Metadata.Add("AMPBackupId", toArchive.Id.ToString());
						// "O" is the round-trip format, so the stored value keeps full precision
						// and the kind or offset.
						request.Metadata.Add("OriginallyTakenOn", toArchive.Timestamp.ToString("O")); // ISO 8601
                        request.Metadata.Add("AMPBackupName", toArchive.Name);
						request.Metadata.Add("AMPBackupDescription", toArchive.Description);

						var startTime = DateTime.UtcNow;
						void progressCallback(object sender, UploadProgressArgs e)
						{
							t.IsIndeterminate = false;

							// Calculate speed
							var elapsedTime = DateTime.UtcNow.Subtract(startTime);
							// Speed is in bytes per second and the ETA is in seconds. Example: 50
							// MB sent in 10 s is 5 MB/s, so 100 MB left gives an ETA of 20 s.
							var speed = e.TransferredBytes / elapsedTime.TotalSeconds;
							var remainingBytes = e.TotalBytes - e.TransferredBytes;
							var eta = remainingBytes / speed;
							var humanSpeed = Utilities.GetFriendlyFileSize(speed, 2) + "/sec";
							var etaSpan = new TimeSpan(0, 0, (int)eta);

							t.Speed = $"ETA {etaSpan} @{humanSpeed} - {Utilities.GetFriendlyFileSize(e.TransferredBytes, 2)} / {Utilities.GetFriendlyFileSize(e.TotalBytes, 2)}";
							t.ProgressPercent = e.PercentDone;
						};
						request.UploadProgressEvent += progressCallback;

						TransferUtility fileTransferUtility = new TransferUtility(s3);

						// Upload the backup manifest
						var jsonManifest = JsonConvert.SerializeObject(toArchive);
						TransferUtilityUploadRequest manifestRequest = new TransferUtilityUploadRequest
						{
							ContentType = "application/octet-stream",
							BucketName = bucketName,
							InputStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonManifest)),
							Key = toArchive.Filename + ".manifest",
							CannedACL = S3CannedACL.Private,
							PartSize = 5L * 1024 * 1024,
							StorageClass = BackupProvider.ConvertToS3StorageClass(this.settings.Cloud.S3StorageClass)
						};
						// The sidecar manifest goes up before the archive. A .zip key in the
						// bucket then has its manifest, which VerifyBucketFiles needs in order to
						// rebuild the entry.
						await fileTransferUtility.UploadAsync(manifestRequest);

						// Upload the backup
						await fileTransferUtility.UploadAsync(request);

						request.UploadProgressEvent -= progressCallback;

						// StoredRemotely is only set after the archive upload returns. The local
						// copy is deleted only after that.
						toArchive.StoredRemotely = true;

						// Remove the local backup
						if (RemoveLocalCopy)
						{
							File.Delete(FileToUpload);
							toArchive.StoredLocally = false;
						}

						WriteBackupsList();
						t.ProgressPercent = 100;
						t.End(TaskState.Completed, "");
						return;
					}
				}
				catch (Exception ex)
				{
					this.log.WriteException(ex);
					t.End(TaskState.Failed, ex.Message);
				}
			});
			return task;
		}

		/// <summary>
		/// Downloads a backup from S3 storage
		/// </summary>
		/// <param name="ArchiveToFetch">The ID of the backup to fetch</param>
		/// <param name="RemoveRemoteCopy">Whether to remove the remote copy after fetching</param>
		/// <returns>The task running the download action</returns>
		public RunningTask DownloadFromS3(Guid ArchiveToFetch, bool RemoveRemoteCopy = false)
		{
			if (!this.Manifests.ContainsKey(ArchiveToFetch))
			{
				return RunningTask.FailureReason("No such backup with this ID exists.");
			}

			var toDownload = this.Manifests[ArchiveToFetch];

			if (toDownload.StoredLocally)
			{
				return RunningTask.FailureReason("This backup is already stored locally and cannot be archived.");
			}

			var bucketName = this.settings.Cloud.SanitisedBucketName;

			if (!Regex.IsMatch(bucketName, "^[a-z0-9\\-\\.]+$", RegexOptions.IgnoreCase))
			{
				return RunningTask.FailureReason($"The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and dashes (-).");
			}

			// Perform our work on another thread
			var task = this.tasks.CreateTask("Downloading Backup from S3", toDownload.Name, false, true);
			// DownloadFromS3Async returns a delegate, so DoExtractBackup can run the same download
			// under its own task.
			task.RunAsync(DownloadFromS3Async(toDownload, bucketName, RemoveRemoteCopy));
			return task;
		}

		private Func<RunningTask, Task> DownloadFromS3Async(BackupManifest toDownload, string bucketName, bool RemoveRemoteCopy)
		{
			return async (t) =>
			{
				try
				{
					this.log.Activity($"Downloading backup {toDownload.Name} from S3.");
					
					var checkBucket = CheckBucketExists();
					await checkBucket;
					if (!checkBucket.Result.Status)
					{
						t.End(TaskState.Failed, checkBucket.Result.Reason);
						return;
					}

					var s3 = GetS3Client();
					{
						string FilePath = Path.Combine(this.StorePath, toDownload.Filename);
						TransferUtilityDownloadRequest request = new TransferUtilityDownloadRequest
						{
							BucketName = bucketName,
							FilePath = FilePath,
							Key = toDownload.Filename,
						};


						var startTime = DateTime.UtcNow;
						void progressCallback(object sender, WriteObjectProgressArgs e)
						{
							t.IsIndeterminate = false;

							// Calculate speed
							var elapsedTime = DateTime.UtcNow.Subtract(startTime);
							var speed = e.TransferredBytes / elapsedTime.TotalSeconds;
							var remainingBytes = e.TotalBytes - e.TransferredBytes;
							var eta = remainingBytes / speed;
							var humanSpeed = Utilities.GetFriendlyFileSize(speed, 2) + "/sec";
							var etaSpan = new TimeSpan(0, 0, (int)eta);

							t.Speed = $"ETA {etaSpan} @{humanSpeed} - {Utilities.GetFriendlyFileSize(e.TransferredBytes, 2)} / {Utilities.GetFriendlyFileSize(e.TotalBytes, 2)}";
							t.ProgressPercent = e.PercentDone;
						};
						request.WriteObjectProgressEvent += progressCallback;

						TransferUtility fileTransferUtility = new TransferUtility(s3);
						await fileTransferUtility.DownloadAsync(request);

						request.WriteObjectProgressEvent -= progressCallback;

						toDownload.StoredLocally = true;

						if (RemoveRemoteCopy)
						{
							// The remote object is removed only after the download finished
							// without throwing.
							await s3.DeleteObjectAsync(bucketName, toDownload.Filename);
							toDownload.StoredRemotely = false;
						}

						WriteBackupsList();
						t.ProgressPercent = 100;
						t.End(TaskState.Completed, "");
						return;
					}
				}
				catch (Exception ex)
				{
					this.log.WriteException(ex);
					t.End(TaskState.Failed, ex.Message);
				}
			};
		}

		/// <summary>
		/// Gets a new, configured Amazon S3 client
		/// </summary>
		/// <returns>The Amazon S3 client</returns>
		private AmazonS3Client GetS3Client()
		{
			// ServiceURL and AuthenticationRegion let the client target S3-compatible endpoints as
			// well as AWS.
			var config = new AmazonS3Config
			{
				ServiceURL = this.settings.Cloud.S3ServiceURL,
				AuthenticationRegion = this.settings.Cloud.S3AuthenticationRegion
			};

			return new AmazonS3Client(this.settings.Cloud.S3AccessKey, this.settings.Cloud.S3SecretKey, config);
		}

		private async Task DoExtractBackup(BackupManifest toRestore, bool deleteFirst, RunningTask task)
		{
			var wasFetchedFromS3 = false;

            // If we don't have it locally, fetch it.
			if (!toRestore.StoredLocally)
			{
				if (toRestore.StoredRemotely)
				{
					// Fetch from S3
					var fetchTask = this.tasks.CreateTask("Downloading from S3", "Fetching backup to restore...", false, true);
					// The delegate catches its own exceptions and ends fetchTask, so success is
					// detected through StoredLocally and the failure reason is taken from
					// fetchTask.
					await DownloadFromS3Async(toRestore, settings.Cloud.SanitisedBucketName, false)(fetchTask);
					if (!toRestore.StoredLocally)
					{
						task.End(TaskState.Failed, fetchTask.Reason);
						return;
					}
                    wasFetchedFromS3 = true;
				} else
				{
					// Stored nowhere. Nothing we can do!
					task.End(TaskState.Failed, "Backup manifest has no information on where to find this backup.");
                    return;
                }
			}

			// Clean the server up if we've been asked to
			if(deleteFirst)
			{
				// Deletion uses the same file list a backup would build, so excluded, ignored and
				// locked files survive a deleteFirst restore.
				IEnumerable<FileInfo> toDelete = this.BuildFileList(task);
				if (task.CancelPending)
				{
					task.End(TaskState.Stopped, "");
					return;
				}
				toDelete.ForEach(f => f.Delete());
			}

			if (task.CancelPending)
			{
				task.End(TaskState.Stopped);
			}

			this.log.Activity($"Restoring Backup {toRestore.Name}");
			try
			{
				string storeFile = Path.Combine(this.StorePath, toRestore.Filename);
				using (ZipFile zip = new ZipFile(storeFile)
				{
					ZipErrorAction = ZipErrorAction.InvokeErrorEvent
				})
				{
					// Cancellation is polled on each progress event and stops the extraction
					// through e.Cancel.
					zip.ExtractProgress += (object sender, ExtractProgressEventArgs e) =>
					{
						if (task.CancelPending)
						{
							e.Cancel = true;
							task.End(TaskState.Stopped);
							return;
						}
                        switch (e.EventType)
                        {
							// After each item extracts
							case ZipProgressEventType.Extracting_AfterExtractEntry:
                                // Example: 3 of 12 entries extracted gives 25.
                                task.ProgressPercent = (int)(((float)e.EntriesExtracted / e.EntriesTotal) * 100.0);

                                // Add executable flags if they are set.
                                if (
										this.platform.OS == SupportedOS.Linux &&
										e.CurrentEntry.Comment == "AMP:unixflags:+x" &&
										Utilities.RunUtility(Utilities.UnixUtils.chmod, $"+x \"{e.CurrentEntry.FileName}\"", this.SourcePath) != 0
									)
                                {
									this.log.Warning($"Failed to set executable flag for {e.CurrentEntry.FileName}");
									break;
								}
								break;
							case ZipProgressEventType.Extracting_EntryBytesWritten:
								break;
							// After all extract
							case ZipProgressEventType.Extracting_AfterExtractAll:
                                task.End(TaskState.Completed);
                                BackupActionComplete?.InvokeSafe(this, new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore));
								break;
							default:
								break;
						}
					};
					zip.ZipError += (object sender, ZipErrorEventArgs e) => {
						e.Cancel = false;
						return;
					};
					await zip.ExtractAllAsync(this.SourcePath, ExtractExistingFileAction.OverwriteSilently, task);
				}

                // Clean up downloaded files if we fetched one.
                if (wasFetchedFromS3) {
					DeleteLocalBackup(toRestore);
                }
			}
			catch (Exception ex)
			{
				this.log.Error($"Failed to extract backup {toRestore.Name}");
				this.log.WriteExceptionDebug(ex);

				task.End(TaskState.Failed, "Failed to extract backup: " + ex.Message);
				return;
			}
			return;
		}

		public bool MayTakeBackup(long newBackupSize, bool AccountForCycling = true)
		{
            // Get local backups. These are counted against the limit.
            var localBackups = this.BackupList.Where(l => l.StoredLocally);
			// Sizes are summed in bytes and then truncated to whole MB. Example: 1,572,864 bytes
			// (1.5 MiB) counts as 1.
			long totalSize = this.BackupList.Where(b => b.StoredLocally).Sum(b => b.TotalSizeBytes) / 1024 / 1024;
			// newBackupSize is in MB. When the limits fail, the answer falls back to whether
			// cycling could make room. With AccountForCycling false it reports only whether the
			// backup fits as the store is now.
			return (
				localBackups.Count() < this.settings.Limits.MaxBackupCount &&
                totalSize < this.settings.Limits.MaxTotalSizeMB &&
				totalSize + newBackupSize < this.settings.Limits.MaxTotalSizeMB
			) || (AccountForCycling && DeletingWouldAllowCycling(newBackupSize));
		}

		private void RemoveDeadBackups()
		{
			// WriteBackupsList may throw when there is IO errors to handle.
			// Check for missing files

			var missingBackups = this.Manifests.Where(l => l.Value.StoredLocally && !l.Value.StoredRemotely && !File.Exists(Path.Combine(this.StorePath, l.Value.Filename))).ToList();
			if (missingBackups.Any())
			{
				this.log.Warning("Some backups are missing. Please remove backups via AMP instead of deleting files directly.");
				foreach (var backup in missingBackups)
				{
					this.log.Warning($"Backup '{backup.Value.Name}' has been removed from the manifest.");
					this.Manifests.Remove(backup.Key);
				}

				WriteBackupsList();
			}
		}

        /// <summary>
        /// Starts a new backup, used according to a new backup manifest
        /// </summary>
        /// <param name="manifest">The manifest to use as a base</param>
        /// <returns>An ActionResult indicating the result of the operation</returns>
		public ActionResult TakeBackup(BackupManifest manifest)
		{
            // This is a fast rejection while another backup holds the semaphore. WaitAsync below
            // still serialises callers that pass this check at the same moment.
            if (BackupConcurrencyCheck.CurrentCount == 0) {
				return ActionResult.FailureReason("A backup is already in progress.");
            }

			return (tasks.CreateTask("Creating Backup", "Building file list...", true, true, false, null, manifest.CreatedAutomatically).RunAsync(async (RunningTask t) =>
			{
				await BackupConcurrencyCheck.WaitAsync();

				try
				{
					DoTakeBackup(manifest, t);
				}
				finally
				{
                    // Release is guarded so the count never goes above its maximum of 1, which
                    // would make SemaphoreSlim throw.
                    if (BackupConcurrencyCheck.CurrentCount == 0) {
						BackupConcurrencyCheck.Release();
					}
				}
			}));
		}

		private void DoTakeBackup(BackupManifest manifest, RunningTask task)
		{
			// Empty .backupExclude in root causes this
			var excludeFile = Path.Combine(this.SourcePath, ".backupExclude");
			// Whitespace-only content counts as empty here.
			if (File.Exists(excludeFile)
				&& string.IsNullOrWhiteSpace(File.ReadAllText(excludeFile))) // Empty file and the directory has the file in the root
			{
				task.End(TaskState.Failed, "The base directory for the backup contains an empty .backupExclude file which excludes the entire directory, as such all files are excluded and there is nothing to back up.");
				return;
			}

			// Starting a new backup
			BackupActionStarting?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive));

			this.RemoveDeadBackups();

			this.log.Activity($"Creating Backup: {manifest.Name}");
			this.log.Debug("Building file list...");
			var files = this.BuildFileList(task);
			if (task.CancelPending)
			{
				task.End(TaskState.Stopped, "");
                return;
			}

			// Sizes come from the snapshot taken while building the list, not from the files at
			// save time.
			long totalSize = files.Sum(f => f.Length);
            long totalSizeMB = totalSize / 1024 / 1024;
			var localBackups = this.BackupList.Where(b => b.StoredLocally);
            long localBackupSize = this.BackupList.Where(b => b.StoredLocally).Sum(b => b.TotalSizeBytes) / 1024 / 1024;
            this.log.Debug($"File list built: {files.Count()} files totaling {totalSizeMB}MB");

			if (!files.Any())
			{
				this.log.Warning("Backup not taken: No files discovered");
				var error = $"No files were found to be backed up. Review the data contained within this instance and any backup exclusions.";
                BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, error));
                task.End(TaskState.Failed, error);
				return;
			}

			// Check size limits
			if (totalSizeMB > this.settings.Limits.MaxIndividualSizeMB)
			{
				this.log.Warning("Backup not taken: Backup exceeds individual size limit.");
				var error = $"This backup exceeds the size limit for an individual backup. This backup requires {totalSizeMB}MB but your current limit is configured as {this.settings.Limits.MaxIndividualSizeMB}. You can adjust this limit under Configuration -> Backups";
				BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, error));
                task.End(TaskState.Failed, error);
				return;
			}

            // Check backup count and size limits
			if (!MayTakeBackup(totalSizeMB, true))
			{
				if (localBackups.Count() >= this.settings.Limits.MaxBackupCount)
				{
					this.log.Warning("Backup not taken: Backup count limit reached.");
                    var error = $"You have reached the set backup count limit. Delete some backups before taking a new one.";
                    BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, error));
					task.End(TaskState.Failed, error);
                    return;

                }
                // Example: 900 MB stored, a 1000 MB limit and a 200 MB backup gives (900 - 1000) +
                // 200 = 100 MB to remove.
                var totalNeeded = (localBackupSize - this.settings.Limits.MaxTotalSizeMB) + totalSizeMB;
                var oldestSize = (localBackups.FirstOrDefault()?.TotalSizeBytes ?? 0) / 1024 / 1024;

				if (localBackupSize >= this.settings.Limits.MaxTotalSizeMB)
				{
					this.log.Warning($"Backup not taken: Total backup size exceeds limit ({localBackupSize} of {this.settings.Limits.MaxTotalSizeMB})");
					var error = $"You have reached the set total backup size limit of {this.settings.Limits.MaxTotalSizeMB}MB. You need to remove {totalNeeded}MB worth of backups before taking a new one. Your oldest backup is {oldestSize}MB.";
                    BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, error));
                    task.End(TaskState.Failed, error);
                    return;
                }

				if (localBackupSize + totalSizeMB > this.settings.Limits.MaxTotalSizeMB)
				{
					var remaining = this.settings.Limits.MaxTotalSizeMB - localBackupSize;
					this.log.Warning($"Backup not taken: New backup would cause limit to be reached. {totalSizeMB}MB required, {remaining}MB remaining.");
					var error = $"You have {remaining}MB free backup space, however this backup requires {totalSizeMB}MB free space. You need to remove {totalNeeded}MB worth of backups before taking a new one. Your oldest backup is {oldestSize}MB.";
					BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, error));
                    task.End(TaskState.Failed, error);
                    return;
                }
            }

			this.log.Debug("Checking cycling requirements...");

			// Cycle backups if we need to.
			// Determine if cycling will not make room for this backup
			if (!MayTakeBackup(totalSizeMB, false))
			{
				this.log.Info("Cycling Backups...");
				this.CycleBackups(totalSizeMB);
			}

			task.Description = $"{manifest.Name} ({totalSizeMB} MB)";
			task.IsIndeterminate = false;
			task.ProgressPercent = 0;

			// Get zip file path
			string storeFile = Path.Combine(this.StorePath, manifest.Filename);

			// The store directory may have been removed since construction.
			if (!Directory.Exists(this.StorePath))
			{
				this.log.Debug("Backup store directory doesn't exist, creating...");
				Directory.CreateDirectory(this.StorePath);
			}

			// SourceOS must be set before the manifest is serialised into the archive.
			manifest.SourceOS = this.platform.OS;
			try
			{
				var rootDir = new DirectoryInfo(this.SourcePath);
				// Zip up the files
				ZipFile zip = new ZipFile(storeFile)
				{
					ZipErrorAction = ZipErrorAction.InvokeErrorEvent,
					UseZip64WhenSaving = Zip64Option.Always,
					AlternateEncoding = Encoding.UTF8,
					AlternateEncodingUsage = ZipOption.AsNecessary,
					CompressionLevel = this.settings.Limits.Compression
				};

                // The app is quiesced for the whole archive write. DeQuiesce can run up to three
                // times: on save completion, on a fatal zip error, and in finally. It must
                // tolerate repeated calls.
                this.app?.Quiesce();
                long previousBytesWritten = 0;
				DateTime StartTime = DateTime.UtcNow;
				void progressCallback(object sender, SaveProgressEventArgs e)
				{
					if (task.CancelPending)
					{
						e.Cancel = true;
						task.End(TaskState.Stopped);
						return;
					}

					switch (e.EventType)
					{
						// After a save has been completed
						case ZipProgressEventType.Saving_Completed:
							task.End(TaskState.Completed);

							// The manifest joins the list from inside zip.Save(), before the hash
							// below is computed. The later WriteBackupsList persists the hash.
							this.AddManifest(manifest);

							this.log.Debug("Backup complete.");
							BackupActionComplete?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive));

							// Dequiesce the app if it supports it.
							this.app?.DeQuiesce();
							break;

						case ZipProgressEventType.Saving_EntryBytesRead:
							// Calculat speed
							var elapsedTime = DateTime.UtcNow.Subtract(StartTime);
							// BytesTransferred counts bytes within the current entry only. When an
							// entry reports all its bytes, its size is folded into
							// previousBytesWritten. Example: entry A of 100 bytes finishes, so
							// previous becomes 100; entry B then reports 20 of 50, giving 120.
							var bytesWritten = (previousBytesWritten + e.BytesTransferred);
							if (e.BytesTransferred == e.TotalBytesToTransfer)
							{
								previousBytesWritten = bytesWritten;
							}
							// totalSize comes from the file list snapshot, while the archive reads
							// files as they are at save time, so the bytes counted here can differ
							// from that total.
							task.ProgressPercent = (int)(((float)bytesWritten / totalSize) * 100.0);

							// ETA
							var speed = bytesWritten / (float)elapsedTime.TotalSeconds;
							var remainingBytes = totalSize - bytesWritten;
							var eta = remainingBytes / speed;
							var humanSpeed = Utilities.GetFriendlyFileSize(speed, 2) + "/sec";
							var etaSpan = new TimeSpan(0, 0, (int)eta);
							task.Speed = $"ETA {etaSpan} @{humanSpeed}";
							break;
					}
				};
				zip.SaveProgress += progressCallback;

				void zipErrorCallback(object sender, ZipErrorEventArgs e)
				{
					// If file not found, we can continue
					if (e.Exception is FileNotFoundException)
					{
						this.log.Warning($"Unable to add {e.FileName} to archive - file no longer exists - continuing...");
						e.Cancel = false;
						return;
					}

					e.Cancel = true;
                    this.app?.DeQuiesce();
                    var error = "Unable to add " + e.FileName + " to archive: " + e.Exception.Message + " - aborting.";
                    BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, error));
                    task.End(TaskState.Failed, error);
                    return;
                };
				zip.ZipError += zipErrorCallback;

				this.log.Debug($"Adding files to archive...");
				foreach (FileInfo file in files)
				{
					// Returning here skips Save, so no archive is written. The finally block still
					// dequiesces.
					if (task.CancelPending)
					{
						task.End(TaskState.Stopped);
						return;
					}
					// Refresh the file info, because we may not have got the updated length
					// from above in the event another app wrote to the file after our snapshot
					// was taken
					file.Refresh();

					if (!file.Exists) {
						this.log.Warning($"{file} was in original backup list but no longer exists. Skipping...");
                        continue;
                    }

					// Determine destination folder
					string destFolder = "";
					// Example: with the root at /srv/a and a file in /srv/a/w/r, destFolder
					// becomes "/w/r", the remainder after the root prefix.
					if(file.Directory.FullName.Length > rootDir.FullName.Length)
					{
						// Not in root. Match folder structure
						destFolder = Path.Combine(file.Directory.FullName.Substring(rootDir.FullName.Length));
					} else
					{
						destFolder = "";
					}
					try
					{
						ZipEntry entry = zip.AddFile(file.FullName, destFolder);
                        // Mark the file as being executable if it has the owner execute flag
						try
                        {
                            if (this.platform.OS == SupportedOS.Linux && NativeMethods.statx(0, file.FullName, 0, 0, out var buf) == 0)
                            {
                                // 0x40 is the POSIX owner-execute bit (S_IXUSR, octal 0100) in the
                                // mode returned by statx.
                                if ((buf.Mode & 0x40) > 0)
                                {
                                    // This exact comment text is what the restore path compares
                                    // against before running chmod +x, so both strings must stay
                                    // identical.
                                    entry.Comment = "AMP:unixflags:+x";
                                }
                            }
                        } catch
                        {
                            // Continue if we failed to check the flags.
                        }
                    }
					catch (Exception e)
					{
						// In the event someone deletes a file as we're archiving
						this.log.Warning($"Unable to add {file.FullName} to backup archive. Skipping and continuing...");
						this.log.WriteException(e);
					}
				}

				// Save the manifest...
				manifest.TotalSizeBytes = totalSize;
				manifest.StoredLocally = true;
                var jsonManifest = JsonConvert.SerializeObject(manifest);
				// The embedded copy lets GetManifestFromFile rebuild the entry from the zip alone.
				// It is serialised before hashing, so it never carries HashSHA1.
				zip.AddEntry(ManifestDataEntryName, jsonManifest);

				// Actually write the archive
				this.log.Debug("Saving archive...");
				// The clock restarts so the ETA measures only the save phase, where entries are
				// actually read.
				StartTime = DateTime.UtcNow;
				zip.Save();
				task.End(TaskState.Completed);

                // Calculate SHA1 on the local backup
                using (var hasher = SHA1.Create())
                {
					using (var stream = File.OpenRead(storeFile))
					{
                        var hash = hasher.ComputeHash(stream);
                        // The result is a 40-character lower-case hex SHA-1 of the archive file.
                        manifest.HashSHA1 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }
                WriteBackupsList();

                // Upload to S3 (if configured for it)
                if (this.settings.Cloud.UseS3Storage && this.settings.Cloud.S3UploadMode == S3UploadMode.AfterBackup)
                {
                    // The upload runs as its own task and is not awaited. Its failure does not
                    // affect this backup's result.
                    this.UploadToS3(manifest.Id, RemoveLocalCopy: false);
                }

                return; // We're done
            }
			catch (Exception e)
			{
				task.End(TaskState.Failed, e.Message);
				this.log.Error($"Error writing backup: {e}");
				BackupActionFailed?.InvokeSafe(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, $"Error writing backup. See log for more information."));
				return;
			} finally 
			{
                // Dequiesce the module regardless of success or failure
                this.app?.DeQuiesce();
            }
		}

		public enum NewBackupState
		{
			/// <summary>
			/// A backup may be taken without cycling the store
			/// </summary>
			MayTakeBackup,
			/// <summary>
			/// No backup may be taken. No amount of backup deletion will allow this one.
			/// </summary>
			TotalSizeLimitReached,
			/// <summary>
			/// No backup may be taken. No amount of backup deletion will allow this one.
			/// </summary>
			NewBackupWouldExceedLimit,
			/// <summary>
			/// No backup may be taken. No amount of backup deletion will allow this one.
			/// </summary>
			BackupCountLimitReached,
			/// <summary>
			/// No backup may be taken until you delete more backups
			/// You may continue, though
			/// </summary>
			DeletingOldestWouldNotMeetLimits
		};

		/// <summary>
		/// Gets a list of backups to delete in order to meet the configured backups settings
		/// </summary>
		/// <param name="newBackupSizeMB">The size of the backup that needs the room</param>
		/// <returns>List of backups to be delted</returns>
		private IEnumerable<BackupManifest> GetDeleteList(long newBackupSizeMB)
		{
			var ret = new List<BackupManifest>();
			// Returning an empty list also makes DeletingWouldAllowCycling false.
			if (this.settings.Limits.ReplacePolicy == BackupReplacePolicy.DoNotReplace) {
				return ret;
			}

            // Sticky and remote-only backups are never candidates. Candidates are ordered oldest
            // first.
            var backups = this.Manifests.Where(m => !m.Value.Sticky && m.Value.StoredLocally)
				.Select(kvp => kvp.Value).OrderBy(m => m.Timestamp).ToList();

			if (!backups.Any()) {
				return ret;
			}

            // The running total includes sticky backups, which count toward the limit but cannot
            // be removed.
            long currentSizeMB = this.BackupList.Where(b => b.StoredLocally).Sum(b => b.TotalSizeBytes) / 1024 / 1024;

			// Oldest candidates are removed until the new backup fits. Example: a 1000 MB limit,
			// 950 MB stored and 200 MB new needs the total below 800 MB, so two 100 MB backups go.
			do
			{
				BackupManifest first = backups.FirstOrDefault();

				if (first == null) {
					// If the candidates run out before the backup fits, nothing is deleted. The
					// result is all or nothing.
					return Enumerable.Empty<BackupManifest>();
				}

				currentSizeMB -= (first.TotalSizeBytes / 1024 / 1024);

				ret.Add(first);
				backups.Remove(first);

				// When replacement policy is ReplaceOldest, only the oldest backup is deleted.
				// If deleting the oldest backup would not meet limits, there's nothing we can do.
				if (this.settings.Limits.ReplacePolicy == BackupReplacePolicy.ReplaceOldest)
				{
					// Under ReplaceOldest only one deletion is ever considered.
					if (currentSizeMB + newBackupSizeMB >= this.settings.Limits.MaxTotalSizeMB) {
						return new List<BackupManifest>();
					}

					return ret;
				}
			} while (currentSizeMB + newBackupSizeMB >= this.settings.Limits.MaxTotalSizeMB);

			return ret;
		}

		private void CycleBackups(long newBackupSizeMB)
		{
			var deleteList = this.GetDeleteList(newBackupSizeMB);

			// Delete the backups which were selected
			foreach (var backup in deleteList)
			{
				DeleteLocalBackup(backup, IsAutomatic: true);
			}
		}

		private bool DeletingWouldAllowCycling(long newBackupSizeMB)
		{
			return this.GetDeleteList(newBackupSizeMB).Any();
		}

		private void AddManifest(BackupManifest manifest)
		{
			// Add throws if a manifest with this Id is already in the list.
			this.Manifests.Add(manifest.Id, manifest);
			WriteBackupsList();
		}

		public Task<ActionResult> DeleteS3Backup(Guid BackupId)
		{
			if (!this.Manifests.ContainsKey(BackupId))
			{
				return Task.FromResult(ActionResult.FailureReason("No such backup with this ID exists."));
			}
			var manifest = this.Manifests[BackupId];
			return DeleteS3Backup(manifest);
		}

        /// <summary>
        /// Deletes a backup from S3
		/// Note: This will not delete a backup that is stored locally.
        /// </summary>
        /// <param name="manifest">The manifest of the backup to delete from S3</param>
        /// <returns>An ActionResult indicating the result of the operation</returns>
		public async Task<ActionResult> DeleteS3Backup(BackupManifest manifest)
		{
			if (!manifest.StoredRemotely) {
				return new ActionResult(false, "Backup is not stored remotely.", null, null);
			}

			var s3 = GetS3Client();
			await s3.DeleteObjectAsync(settings.Cloud.SanitisedBucketName, manifest.Filename);
			manifest.StoredRemotely = false;
            if (!manifest.StoredLocally)
            {
                Manifests.Remove(manifest.Id);
            }

            WriteBackupsList();
            return ActionResult.Success;
		}

		/// <summary>
		/// Deletes a local backup from the manifest and store
		/// </summary>
		/// <param name="BackupId">ID of the manifest to delete</param>
		/// <returns>ActionResult object</returns>
		public ActionResult DeleteLocalBackup(Guid BackupId)
		{
			if (!this.Manifests.ContainsKey(BackupId))
			{
				return ActionResult.FailureReason("No such backup with this ID exists.");
			}

			var manifest = this.Manifests[BackupId];
			return DeleteLocalBackup(manifest, false);
		}

        /// <summary>
        /// Deletes a local backup from the backup store
        /// </summary>
        /// <param name="manifest">The manifest of the backup to delete</param>
        /// <param name="IsAutomatic">Whether the action is automatic (cycling)</param>
        /// <returns>An ActionResult indicating the result of the operation</returns>
        public ActionResult DeleteLocalBackup(BackupManifest manifest, bool IsAutomatic = false)
		{
			// prevent deletion of Sticky backups by automated process
			if (manifest.Sticky & IsAutomatic)
			{
				return ActionResult.FailureReason("Sticky backups may not be deleted by automatic processes");
			}

            if (!manifest.StoredLocally) {
				return ActionResult.FailureReason("Backup is not stored locally and cannot be deleted.");
            }

            // Check for child backups and refuse to delete if they exist
            if (this.Manifests.FirstOrDefault(m => m.Value.ParentManifest == manifest.Id).Value != null)
            {
				return ActionResult.FailureReason("This backup has child backups and cannot be deleted.");
            }

            this.log.Activity($"Deleting Backup {manifest.Name}{(IsAutomatic ? " (Automatic Operation)" : "")}");
			string filePath = Path.Combine(this.StorePath, manifest.Filename);
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			manifest.StoredLocally = false;

			// If it isn't stored remotely, we should delete the manifest entry too
			if (!manifest.StoredRemotely)
			{
				this.Manifests.Remove(manifest.Id);
			}

			WriteBackupsList();
			return ActionResult.Success;
		}

		public void SetBackupSticky(BackupManifest manifest, bool sticky)
		{
            this.log.Activity($"Backup {manifest.Name} made {(sticky ? "sticky" : "unsticky")}");
			manifest.Sticky = sticky;
			WriteBackupsList();
		}

        /// <summary>
        /// Serializes the in-memory manifests to the list file and writes it to disk
        /// </summary>
        private void WriteBackupsList()
		{
			// The whole dictionary is written, including the StoredLocally and StoredRemotely
			// flags and sticky state.
			string rawJson = JsonConvert.SerializeObject(this.Manifests);

			if (!Directory.Exists(this.StorePath))
			{
				try
				{
					Directory.CreateDirectory(this.StorePath);
				}
				catch
				{
					throw;
				}
			}

			try
			{
				File.WriteAllText(this.StoreFile, rawJson);
			}
			catch (UnauthorizedAccessException)
			{
				throw;
			}
			catch (IOException)
			{
				throw;
			}
			catch
			{
				throw;
			}
		}


        /// <summary>
		/// Represents a backup tier
		/// </summary>
        sealed class BackupTier
        {
			/// <summary>
			/// The minimum period of time to keep backups
			/// </summary>
            public TimeSpan Period { get; set; }
			/// <summary>
			/// The maximumm number of backups to keep in this tier
			/// </summary>
            public int MaxBackups { get; set; }
			/// <summary>
			/// A function to interpret the start of the period for backup"s date
			/// </summary>
            public Func<DateTime, DateTime> GetPeriodStart { get; set; }
        }
    }
}
