/*
 * Exercises the provider's S3 jobs against a live bucket: upload, download, deletion from the
 * bucket, restore of a backup kept only in the bucket, upload straight after a backup is taken,
 * and the sync of the list with the bucket when the plugin starts. Each test calls UseS3 first, so
 * it gets the Cloud section and a bucket name of its own, then starts a provider with StartAndSync
 * or TakeRemoteOnly. The bucket is listed through a separate client, and the provider's flags are
 * read after RefreshBackupList.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using ModuleShared;
using Newtonsoft.Json;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
	/// <summary>
	/// The S3 jobs, against the S3 stand-in that the README's test command starts, with the example's S3 settings
	/// </summary>
	public sealed partial class BackupProviderTests
	{
		/// <summary>
		/// Built from the StorePath setting as it is, so it changes whenever a test points the
		/// store somewhere else.
		/// </summary>
		private string StoreFile => Path.Combine(this.settings.Storage.StorePath, "Backups.json");

		private void UseS3(Settings.S3UploadMode mode = Settings.S3UploadMode.Manual)
		{
			// Only the Cloud section is taken from the file; the storage and limit settings that
			// the test set up are kept.
			this.settings.Cloud = JsonConvert.DeserializeObject<Settings>(File.ReadAllText("s3-settings.json")).Cloud;
			// "N" gives 32 hex digits without hyphens, so the 37-character name is lower case and
			// valid, and no two tests list each other's objects.
			this.settings.Cloud.S3BucketName = "test-" + Guid.NewGuid().ToString("N");
			this.settings.Cloud.S3UploadMode = mode;
		}

		/// <summary>
		/// Starts the plugin with a new store and waits for its bucket sync, which writes the store's list
		/// </summary>
		private BackupProvider StartAndSync()
		{
			var provider = this.Start();
			WaitFor(() => File.Exists(this.StoreFile));
			return provider;
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls every 100 ms for up to 20 seconds, about 200 checks; the assert fails the test
			// instead of letting it hang.
			var until = DateTime.UtcNow.AddSeconds(20);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < until, "Timed out");
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// A new client on each call, so it follows the Cloud settings as they stand at that
		/// moment.
		/// </summary>
		private AmazonS3Client S3Client() => new AmazonS3Client(this.settings.Cloud.S3AccessKey, this.settings.Cloud.S3SecretKey,
			new AmazonS3Config { ServiceURL = this.settings.Cloud.S3ServiceURL, AuthenticationRegion = this.settings.Cloud.S3AuthenticationRegion });

		/// <summary>
		/// Ordinal order puts "x.zip" before "x.zip.manifest", because the shorter prefix sorts
		/// first, so the result can be compared with a fixed array.
		/// </summary>
		private string[] BucketKeys() => this.S3Client().ListObjectsV2Async(new ListObjectsV2Request { BucketName = this.settings.Cloud.SanitisedBucketName })
			.Result.S3Objects.Select(o => o.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();

		private static (bool, bool) Where(BackupManifest manifest) => (manifest.StoredLocally, manifest.StoredRemotely);

		/// <summary>
		/// Needs an empty store, since Single fails if the store already holds a backup.
		/// </summary>
		private (BackupProvider, BackupManifest, string) TakeRemoteOnly()
		{
			var provider = this.StartAndSync();
			Take(provider, "remote");
			var manifest = provider.BackupList.Single();
			var file = Path.Combine(provider.StorePath, manifest.Filename);
			// Passing true removes the local file after the upload, as the upload test checks,
			// which leaves the backup remote only.
			Assert.Equal(TaskState.Completed, Finish(provider.UploadToS3(manifest.Id, true)).State);
			return (provider, manifest, file);
		}

		[Fact]
		public void UploadPutsTheZipAndItsManifestInTheBucket()
		{
			this.UseS3();
			var provider = this.StartAndSync();
			Take(provider, "one");
			var one = provider.BackupList.Single();

			Assert.Equal(TaskState.Completed, Finish(provider.UploadToS3(one.Id)).State);

			// Each upload puts two objects in the bucket: the zip and a manifest named after it.
			Assert.Equal(new[] { one.Filename, one.Filename + ".manifest" }, this.BucketKeys());
			provider.RefreshBackupList();
			Assert.Equal((true, true), Where(provider.BackupList.Single()));
			// A second upload of the same backup fails and gives a reason.
			Assert.Contains("already stored remotely", Finish(provider.UploadToS3(one.Id)).Reason);
			Take(provider, "two");
			var two = provider.BackupList.Single(b => b.Name == "two");
			Assert.Equal(TaskState.Completed, Finish(provider.UploadToS3(two.Id, true)).State);
			Assert.False(File.Exists(Path.Combine(provider.StorePath, two.Filename)));
			provider.RefreshBackupList();
			Assert.Equal((false, true), Where(provider.BackupList.Single(b => b.Name == "two")));
		}

		[Fact]
		public void UploadRefusesWhenS3IsOffOrTheBucketNameIsInvalid()
		{
			var provider = this.Start();
			Take(provider, "one");
			var id = provider.BackupList.Single().Id;

			Assert.Equal("S3 Backups are not enabled.", Finish(provider.UploadToS3(id)).Reason);
			this.UseS3();
			// Underscores are not allowed in bucket names; the upload reads the new settings even
			// though they were changed after the start.
			this.settings.Cloud.S3BucketName = "my_bucket";
			Assert.Contains("bucket name must only contain", Finish(provider.UploadToS3(id)).Reason);
		}

		[Fact]
		public void DownloadBringsARemoteBackupBackByteForByte()
		{
			this.UseS3();
			var (provider, manifest, file) = this.TakeRemoteOnly();

			Assert.Equal(TaskState.Completed, Finish(provider.DownloadFromS3(manifest.Id)).State);
			// The file that comes back must hash to the SHA1 that the manifest recorded.
			Assert.Equal(manifest.HashSHA1, Sha1Of(file));
			provider.RefreshBackupList();
			Assert.Equal((true, true), Where(provider.BackupList.Single()));

			provider.DeleteLocalBackup(manifest.Id);
			// Passing true deletes the bucket's copy after the download, so the backup ends up
			// local only.
			Assert.Equal(TaskState.Completed, Finish(provider.DownloadFromS3(manifest.Id, true)).State);
			Assert.DoesNotContain(manifest.Filename, this.BucketKeys());
			provider.RefreshBackupList();
			Assert.Equal((true, false), Where(provider.BackupList.Single()));
		}

		[Fact]
		public async Task DeleteFromS3RemovesTheObjectAndForgetsARemoteOnlyBackup()
		{
			this.UseS3();
			var (provider, manifest, _) = this.TakeRemoteOnly();
			Take(provider, "local");
			var local = provider.BackupList.Single(b => b.Name == "local");

			// Deleting from the bucket fails for a backup that was never uploaded; for a
			// remote-only backup it also drops the backup from the list.
			Assert.False((await provider.DeleteS3Backup(local.Id)).Status);
			Assert.True((await provider.DeleteS3Backup(manifest.Id)).Status);

			Assert.DoesNotContain(manifest.Filename, this.BucketKeys());
			provider.RefreshBackupList();
			Assert.Equal(new[] { "local" }, provider.BackupList.Select(b => b.Name));
		}

		[Fact]
		public void RestoreFetchesARemoteOnlyBackupAndRemovesTheLocalCopyAgain()
		{
			this.UseS3();
			var (provider, manifest, file) = this.TakeRemoteOnly();
			// Changing the file makes the restore visible in the test.
			this.Write("a.txt", "changed");

			Assert.Equal(TaskState.Completed, Finish(provider.RestoreBackup(manifest.Id)).State);

			Assert.Equal("hello", File.ReadAllText(Path.Combine(this.Data, "a.txt")));
			Assert.False(File.Exists(file));
			provider.RefreshBackupList();
			Assert.Equal((false, true), Where(provider.BackupList.Single()));

			// With the zip gone from the bucket, the restore has nothing to fetch, so it fails and
			// leaves the data in place.
			this.S3Client().DeleteObjectAsync(this.settings.Cloud.SanitisedBucketName, manifest.Filename).Wait();
			Assert.Equal(TaskState.Failed, Finish(provider.RestoreBackup(manifest, true)).State);
			Assert.True(File.Exists(Path.Combine(this.Data, "a.txt")));
		}

		[Fact]
		public void TakeUploadsTheNewBackupWhenS3UploadModeIsAfterBackup()
		{
			this.UseS3(Settings.S3UploadMode.AfterBackup);
			var provider = this.StartAndSync();

			Take(provider, "auto");

			// The upload finishes after Take returns, so the test polls for the flag.
			WaitFor(() => provider.BackupList.Single().StoredRemotely);
			Assert.Contains(provider.BackupList.Single().Filename, this.BucketKeys());
		}

		[Fact]
		public async Task StartSyncsTheListWithTheBucket()
		{
			this.UseS3();
			var storeA = this.settings.Storage.StorePath;
			// Two stores share one bucket; the backup taken in store A shows up in store B only
			// through the sync.
			var storeB = this.settings.Storage.StorePath = Path.Combine(this.root, "storeB");
			var provider = this.StartAndSync();
			Take(provider, "gone");
			var gone = provider.BackupList.Single();
			Finish(provider.UploadToS3(gone.Id));
			// Only the zip is deleted, so after the restart "gone" is expected to be local only.
			await this.S3Client().DeleteObjectAsync(this.settings.Cloud.SanitisedBucketName, gone.Filename);
			this.settings.Storage.StorePath = storeA;
			var (_, inBucket, _) = this.TakeRemoteOnly();
			this.settings.Storage.StorePath = storeB;

			var restarted = this.Start();

			// The sync runs in the background; the test waits until the list file names the
			// bucket's backup.
			WaitFor(() => File.ReadAllText(this.StoreFile).Contains(inBucket.Id.ToString()));
			restarted.RefreshBackupList();
			Assert.Equal((false, true), Where(restarted.BackupList.Single(b => b.Id == inBucket.Id)));
			Assert.Equal((true, false), Where(restarted.BackupList.Single(b => b.Id == gone.Id)));
		}
	}
}
