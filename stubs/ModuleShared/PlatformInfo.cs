// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
using System;

namespace ModuleShared
{
	/// <summary>
	/// Tells what this process runs on
	/// </summary>
	public class PlatformInfo : IPlatformInfo
	{
		/// <inheritdoc/>
		public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
	}
}
