using ModuleShared;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// The plugin's start, created by the panel with the services that it hands a plugin
	/// </summary>
	public class PluginMain
	{
		/// <summary>
		/// The backup provider, which the panel drives
		/// </summary>
		public BackupProvider Provider { get; }

		/// <summary>
		/// Creates the backup provider for an instance and starts it
		/// </summary>
		/// <param name="settings">The plugin's settings</param>
		/// <param name="dataPath">The instance's data folder, which is backed up</param>
		public PluginMain(Settings settings, string dataPath, IRunningTasksManager tasks, IPluginMessagePusher messages,
			ILogger log, IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instance)
		{
			this.Provider = new BackupProvider(settings, dataPath, tasks, messages, log, app, platform, instance);
			this.Provider.Init();
		}
	}
}
