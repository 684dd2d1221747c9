// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
namespace ModuleShared
{
	/// <summary>
	/// Pushes a plugin's messages to the panel's users; the plugin calls none of its members
	/// </summary>
	public interface IPluginMessagePusher
	{
	}
}
