using System;
using ModuleShared;

namespace BackupHost
{
	/// <summary>
	/// The example's instance, the same from run to run so that its backup store is too
	/// </summary>
	public class ExampleInstance : IAMPInstanceInfo
	{
		/// <inheritdoc/>
		public string InstanceName => "ExampleInstance";
		/// <inheritdoc/>
		public Guid InstanceId => new Guid("6f1d2c1e-5b7a-4e0f-9a55-3c2b8d9e4a10");
	}
}
