/*
 * Tests that drive the local backup plugin end to end: each test gets its own temporary root
 * holding a data folder and a store folder, adjusts the shared settings, starts the provider
 * through Program.CreatePlugin, then takes, restores or deletes backups. Every job is waited on
 * before its state or reason is checked, and results are verified against the zip entries, the
 * backup list and the files in the store. Settings may change after Start, and later jobs are
 * expected to obey the new limits. Dispose removes the whole root.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using BackupHost;
using Ionic.Zip;
using LocalFileBackupPlugin;
using ModuleShared;
using Xunit;

namespace LocalFileBackupPlugin.Tests
{
	/// <summary>
	/// The local backup jobs, run through the plugin as the example host starts it
	/// </summary>
	[SupportedOSPlatform("linux")]
	public sealed partial class BackupProviderTests : IDisposable
	{
		/// <summary>
		/// Each test instance gets a fresh directory, so data and store never leak between tests.
		/// </summary>
		private readonly string root = Directory.CreateTempSubdirectory("backup-tests").FullName;
		/// <summary>
		/// Collects what the plugin reports as application output; the first test checks the
		/// quiesce and resume lines are written in that order.
		/// </summary>
		private readonly StringWriter appOutput = new StringWriter();
		private readonly Settings settings = new Settings();
		private string Data => Path.Combine(this.root, "data");

		public BackupProviderTests()
		{
			this.settings.Storage.StorePath = Path.Combine(this.root, "store");
			// Every test starts with a.txt containing "hello", which the restore test expects to
			// get back.
			this.Write("a.txt", "hello");
		}

		public void Dispose() => Directory.Delete(this.root, true);

		/// <summary>
		/// Builds a new plugin over the same settings, data path and output on each call, so a
		/// second call reloads the store from disk.
		/// </summary>
		private BackupProvider Start() => Program.CreatePlugin(this.settings, this.Data, this.appOutput).Provider;

		private string Write(string name, string text)
		{
			var path = Path.Combine(this.Data, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// The cast assumes the job result is a RunningTask; Wait blocks until the job ends, so
		/// State and Reason are final when read.
		/// </summary>
		private static RunningTask Finish(ActionResult result)
		{
			var task = (RunningTask)result;
			task.Wait();
			return task;
		}

		/// <summary>
		/// Lowercase hex so it can be compared directly with the HashSHA1 the provider records.
		/// </summary>
		private static string Sha1Of(string path) => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(path)));

		private static RunningTask Take(BackupProvider provider, string name) => Finish(provider.TakeBackup(new BackupManifest { Name = name }));

		private static string[] EntryNames(BackupProvider provider, BackupManifest manifest)
		{
			using (var zip = ZipFile.Read(Path.Combine(provider.StorePath, manifest.Filename)))
			{
				// A zip entry's comment is appended to its name, so "run.sh AMP:unixflags:+x"
				// shows the execute flag; the ordinal sort fixes the order the expected arrays
				// use.
				return zip.Entries.Select(e => $"{e.FileName} {e.Comment}".Trim()).OrderBy(n => n, StringComparer.Ordinal).ToArray();
			}
		}

		[Fact]
		public void TakeZipsTheDataLessExclusionsAndRecordsTheBackup()
		{
			// 0b111_101_101 is mode 0755, owner rwx and others r-x.
			File.SetUnixFileMode(this.Write("run.sh", "#!/bin/sh"), (UnixFileMode)0b111_101_101);
			this.Write("日本.txt", "utf8 name");
			this.Write("sub/deep/c.txt", "c");
			this.Write("sub/.backupExclude", "*.log");
			this.Write("sub/x.log", "excluded by .backupExclude");
			this.Write(".autoExclude", "cache");
			this.Write("cache/c.bin", "excluded by .autoExclude");
			// The backups folder, the .tmp file, and world.dat with its .lck sibling are all
			// absent from the expected entries below.
			this.Write("backups/b.txt", "ignored folder");
			this.Write("save.tmp", "ignored extension");
			this.Write("world.dat", "locked");
			this.Write("world.dat.lck", "");
			var provider = this.Start();

			Assert.Equal(TaskState.Completed, Take(provider, "first").State);

			var manifest = Assert.Single(provider.BackupList);
			Assert.Equal(new[] { ".autoExclude", "__AMPBackupManifest.ampjson", "a.txt", "run.sh AMP:unixflags:+x", "sub/deep/c.txt", "日本.txt" }, EntryNames(provider, manifest));
			var hash = Sha1Of(Path.Combine(provider.StorePath, manifest.Filename));
			// Reloading the list must yield a recorded hash equal to one computed independently
			// from the zip.
			provider.RefreshBackupList();
			Assert.Equal(hash, Assert.Single(provider.BackupList).HashSHA1);
			Assert.StartsWith("Application quiesced" + Environment.NewLine + "Application resumed", this.appOutput.ToString());
		}

		[Fact]
		public void TakeStopsAtTheDepthLimitAndObeysAutoExclusionsOnlyWhenAsked()
		{
			// With depth 0, sub/b.txt one level down is still kept but sub/deep/c.txt is not.
			this.settings.Limits.MaxDirectoryTraversalDepth = 0;
			// The .autoExclude file is still stored, but its pattern is ignored, so root.bin
			// stays.
			this.settings.Limits.UseAutomaticExclusions = false;
			this.Write(".autoExclude", "*.bin");
			this.Write("root.bin", "kept");
			this.Write("sub/b.txt", "one folder down");
			this.Write("sub/deep/c.txt", "too deep");
			var provider = this.Start();

			Take(provider, "shallow");

			Assert.Equal(new[] { ".autoExclude", "__AMPBackupManifest.ampjson", "a.txt", "root.bin", "sub/b.txt" }, EntryNames(provider, provider.BackupList.Single()));
		}

		[Fact]
		public void TakeRefusesWhatTheLimitsAndExclusionsForbid()
		{
			// With DoNotReplace and a count of 1, the second backup is refused rather than
			// replacing the first.
			this.settings.Limits.ReplacePolicy = Settings.BackupReplacePolicy.DoNotReplace;
			this.settings.Limits.MaxBackupCount = 1;
			var provider = this.Start();
			Take(provider, "one");

			Assert.Contains("backup count limit", Take(provider, "two").Reason);
			this.settings.Limits.MaxBackupCount = 10;
			// Once one backup exists, a 0 MB total limit refuses any further backup.
			this.settings.Limits.MaxTotalSizeMB = 0;
			Assert.Contains("total backup size limit", Take(provider, "three").Reason);
			this.settings.Limits.MaxIndividualSizeMB = 0;
			this.Write("big.bin", new string('x', 1024 * 1024));
			Assert.Contains("size limit for an individual backup", Take(provider, "four").Reason);
			// A "*" pattern leaves nothing to back up, while an empty exclusion file is refused
			// with its own reason.
			this.Write(".backupExclude", "*");
			Assert.Contains("No files were found", Take(provider, "five").Reason);
			this.Write(".backupExclude", "");
			Assert.Contains("empty .backupExclude", Take(provider, "six").Reason);
			// None of the refused jobs added an entry.
			Assert.Single(provider.BackupList);
		}

		[Fact]
		public void CyclingDeletesTheOldestBackupsThatAreNotStickyUntilTheNewOneFits()
		{
			this.settings.Limits.MaxBackupCount = 2;
			var provider = this.Start();
			Take(provider, "one");
			Take(provider, "two");
			var two = provider.BackupList.Single(b => b.Name == "two");
			// Once "one" is sticky, taking "three" at a count of 2 deletes "two", the oldest
			// non-sticky backup; the list is newest first.
			provider.SetBackupSticky(provider.BackupList.Single(b => b.Name == "one"), true);
			provider.RefreshBackupList();

			Assert.Equal(TaskState.Completed, Take(provider, "three").State);

			Assert.Equal(new[] { "three", "one" }, provider.BackupList.Select(b => b.Name));
			Assert.False(File.Exists(Path.Combine(provider.StorePath, two.Filename)));

			this.settings.Limits.MaxBackupCount = 10;
			this.settings.Limits.MaxTotalSizeMB = 5;
			this.Write("a.txt", new string('x', 1024 * 1024));
			Take(provider, "1MB");
			this.Write("a.txt", new string('x', 3 * 1024 * 1024));
			Take(provider, "3MB");
			Assert.Contains("this backup requires 3MB", Take(provider, "refused").Reason);
			// After the switch, older non-sticky backups are deleted until "fits" is under 5 MB,
			// leaving only the sticky "one".
			this.settings.Limits.ReplacePolicy = Settings.BackupReplacePolicy.ReplaceOldestUntilUnderLimit;
			Assert.Equal(TaskState.Completed, Take(provider, "fits").State);
			Assert.Equal(new[] { "fits", "one" }, provider.BackupList.Select(b => b.Name));
		}

		[Fact]
		public void StartMakesTheStoreFromItsFormatAndAdoptsOrphanZipsThatHaveAManifest()
		{
			var instance = new ExampleInstance();
			// The placeholders are filled from the instance, which ExampleInstance reproduces for
			// the expected path.
			this.settings.Storage.StorePath = Path.Combine(this.root, "{InstanceName}-{InstanceId}");
			var provider = this.Start();
			Assert.True(Directory.Exists(Path.Combine(this.root, $"{instance.InstanceName}-{instance.InstanceId}")));
			Take(provider, "orphan");
			var orphan = provider.BackupList.Single();
			// Without Backups.json the next Start rebuilds the list from the zips; plain.zip lacks
			// a manifest and partial.zip is not a valid zip, so neither is adopted.
			File.Delete(Path.Combine(provider.StorePath, "Backups.json"));
			using (var zip = new ZipFile())
			{
				zip.AddEntry("x.txt", "no manifest");
				zip.Save(Path.Combine(provider.StorePath, "plain.zip"));
			}
			File.WriteAllText(Path.Combine(provider.StorePath, "partial.zip"), "PK");

			var adopted = Assert.Single(this.Start().BackupList);

			// The adopted entry keeps the id from the manifest inside the zip, and the rebuilt
			// index is written back.
			Assert.Equal((orphan.Id, true), (adopted.Id, adopted.StoredLocally));
			Assert.Contains(orphan.Id.ToString(), File.ReadAllText(Path.Combine(provider.StorePath, "Backups.json")));
		}

		[Fact]
		public void RestoreBringsTheDataBackAndCleanRemovesWhatTheBackupLacks()
		{
			var script = this.Write("run.sh", "#!/bin/sh");
			File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
			var provider = this.Start();
			Take(provider, "base");
			var manifest = provider.BackupList.Single();
			this.Write("a.txt", "changed");
			var extra = this.Write("sub/extra.txt", "not in the backup");
			// Dropping to 0600 means the restore itself must put the execute bit back.
			File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite);

			Assert.Equal(TaskState.Completed, Finish(provider.RestoreBackup(manifest.Id)).State);
			Assert.Equal("hello", File.ReadAllText(Path.Combine(this.Data, "a.txt")));
			Assert.True(File.GetUnixFileMode(script).HasFlag(UnixFileMode.UserExecute));
			// A restore without clean leaves files the backup lacks.
			Assert.True(File.Exists(extra));

			Assert.Equal(TaskState.Completed, Finish(provider.RestoreBackup(manifest, true)).State);
			Assert.False(File.Exists(extra));
		}

		[Fact]
		public void DeleteRemovesTheFileAndEntryButRefusesUnknownBackupsAndParents()
		{
			var provider = this.Start();
			Take(provider, "parent");
			Take(provider, "child");
			var parent = provider.BackupList.Single(b => b.Name == "parent");
			var child = provider.BackupList.Single(b => b.Name == "child");
			// Only the in-memory manifest is linked, which is enough for deleting the parent to be
			// refused.
			child.ParentManifest = parent.Id;

			Assert.Contains("child backups", provider.DeleteLocalBackup(parent.Id).Reason);
			Assert.Contains("No such backup", provider.DeleteLocalBackup(Guid.NewGuid()).Reason);
			Assert.True(provider.DeleteLocalBackup(child.Id).Status);

			Assert.False(File.Exists(Path.Combine(provider.StorePath, child.Filename)));
			// Reloading shows the deletion also reached the stored list.
			provider.RefreshBackupList();
			Assert.Equal(new[] { "parent" }, provider.BackupList.Select(b => b.Name));
		}
	}
}
