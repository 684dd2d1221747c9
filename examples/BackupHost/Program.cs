/*
 * Builds the plugin with this host's services, prints each of the provider's backup events, then
 * reads commands from standard input until input ends or "quit" is typed. Before a command is
 * chosen, its second word is parsed as a backup ID and looked up in the provider's backup list, so
 * every command shares that parse. Commands either print directly and continue, or yield an
 * ActionResult. A RunningTask result is waited on before its final state is printed; any other
 * result prints OK or its reason.
 */
using System;
using System.IO;
using System.Linq;
using LocalFileBackupPlugin;
using ModuleShared;
using Newtonsoft.Json;

namespace BackupHost
{
	/// <summary>
	/// Plays the panel's part: creates its services and the plugin, then runs the backup jobs typed on standard input
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Creates the plugin as the panel does, with this host's services
		/// </summary>
		/// <param name="settings">The plugin's settings</param>
		/// <param name="dataPath">The instance's data folder</param>
		/// <param name="output">Where the application says when it is quiesced and resumed</param>
		public static PluginMain CreatePlugin(Settings settings, string dataPath, TextWriter output)
		{
			// The message pusher is passed as null, and the example application writes its quiesce
			// and resume lines to the given output.
			return new PluginMain(settings, dataPath, new RunningTasksManager(), null, new ConsoleLogger(),
				new ExampleApplication(output), new PlatformInfo(), new ExampleInstance());
		}

		/// <summary>
		/// Usage: BackupHost DATA_FOLDER [SETTINGS_JSON]
		/// </summary>
		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: BackupHost DATA_FOLDER [SETTINGS_JSON]");
				return;
			}
			// With no second argument, default Settings are used; otherwise the file's JSON is
			// deserialized.
			var settings = args.Length > 1 ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(args[1])) : new Settings();
			// The data folder is made absolute before the plugin gets it, and only the provider is
			// kept.
			var provider = CreatePlugin(settings, Path.GetFullPath(args[0]), Console.Out).Provider;
			provider.BackupActionStarting += (s, e) => Console.WriteLine($"Event: {e.Action} of {e.Manifest.Name} starting");
			provider.BackupActionComplete += (s, e) => Console.WriteLine($"Event: {e.Action} of {e.Manifest.Name} complete");
			provider.BackupActionFailed += (s, e) => Console.WriteLine($"Event: {e.Action} of {e.Manifest.Name} failed: {e.Error}");
			Console.WriteLine($"Backup store: {provider.StorePath}");
			Console.WriteLine("Commands: list, take NAME [DESCRIPTION], restore ID [clean], delete ID, sticky ID on|off, upload ID [remove-local], download ID [remove-remote], delete-s3 ID, quit");

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
				{
					continue;
				}
				if (words[0] == "quit")
				{
					break;
				}
				// TryParse's result is ignored: a missing or unreadable second word leaves id at
				// its default, and commands still run with it.
				Guid.TryParse(words.ElementAtOrDefault(1), out var id);
				var manifest = provider.BackupList.FirstOrDefault(b => b.Id == id);
				var option = words.ElementAtOrDefault(2);
				ActionResult result;
				try
				{
					switch (words[0])
					{
						case "list":
							provider.RefreshBackupList();
							foreach (var backup in provider.BackupList)
							{
								Console.WriteLine($"{backup.Id}  {backup.Name}  {backup.Timestamp:u}  {Utilities.GetFriendlyFileSize(backup.TotalSizeBytes, 2)}" +
									$"{(backup.StoredLocally ? "  local" : "")}{(backup.StoredRemotely ? "  remote" : "")}{(backup.Sticky ? "  sticky" : "")}");
							}
							// Continue skips the result printing below, since result is never
							// assigned on this path.
							continue;
						case "take":
							result = provider.TakeBackup(new BackupManifest { Name = words.ElementAtOrDefault(1), Description = string.Join(" ", words.Skip(2)) });
							break;
						case "restore":
							// A clean restore needs both a known backup and a third word of
							// "clean"; anything else restores by ID alone.
							result = manifest != null && option == "clean" ? provider.RestoreBackup(manifest, true) : provider.RestoreBackup(id);
							break;
						case "delete":
							result = provider.DeleteLocalBackup(id);
							break;
						case "sticky":
							if (manifest == null)
							{
								Console.WriteLine("No such backup.");
								continue;
							}
							// Any option but "on", including none, turns sticky off.
							provider.SetBackupSticky(manifest, option == "on");
							result = ActionResult.Success;
							break;
						case "upload":
							result = provider.UploadToS3(id, option == "remove-local");
							break;
						case "download":
							result = provider.DownloadFromS3(id, option == "remove-remote");
							break;
						case "delete-s3":
							// Result blocks until the delete finishes; a failure arrives wrapped,
							// which GetBaseException in the handler below unwraps.
							result = provider.DeleteS3Backup(id).Result;
							break;
						default:
							Console.WriteLine($"Unknown command: {words[0]}");
							continue;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine($"Error: {e.GetBaseException().Message}");
					continue;
				}

				if (result is RunningTask task)
				{
					task.Wait();
					Console.WriteLine($"Task {task.State}{(string.IsNullOrEmpty(task.Reason) ? "" : " - " + task.Reason)}");
				}
				else
				{
					Console.WriteLine(result.Status ? "OK" : $"Failed: {result.Reason}");
				}
			}
		}
	}
}
