using System.IO;
using ModuleShared;

namespace BackupHost
{
	/// <summary>
	/// Stands in for the application that the instance runs: it only says when it is paused for a backup and resumed
	/// </summary>
	public class ExampleApplication : IApplicationWrapper, IQuiescable
	{
		private readonly TextWriter output;

		/// <summary>
		/// Creates the application
		/// </summary>
		/// <param name="output">Where it says what happens to it</param>
		public ExampleApplication(TextWriter output)
		{
			this.output = output;
		}

		/// <inheritdoc/>
		public void Quiesce() => this.output.WriteLine("Application quiesced");
		/// <inheritdoc/>
		public void DeQuiesce() => this.output.WriteLine("Application resumed");
	}
}
