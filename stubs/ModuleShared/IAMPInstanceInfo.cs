// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
using System;

namespace ModuleShared
{
	/// <summary>
	/// Tells which instance a plugin serves
	/// </summary>
	public interface IAMPInstanceInfo
	{
		/// <summary>
		/// The instance's name
		/// </summary>
		string InstanceName { get; }
		/// <summary>
		/// The instance's unique ID
		/// </summary>
		Guid InstanceId { get; }
	}
}
