// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
using System;

namespace ModuleShared
{
	/// <summary>
	/// Writes the log to the console, a line an entry
	/// </summary>
	public class ConsoleLogger : ILogger
	{
		private void Write(string level, string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss} {level}] {message}");

		/// <inheritdoc/>
		public void Info(string message) => this.Write("Info", message);
		/// <inheritdoc/>
		public void Warning(string message) => this.Write("Warning", message);
		/// <inheritdoc/>
		public void Debug(string message) => this.Write("Debug", message);
		/// <inheritdoc/>
		public void Error(string message) => this.Write("Error", message);
		/// <inheritdoc/>
		public void Activity(string message) => this.Write("Activity", message);
		/// <inheritdoc/>
		public void WriteException(Exception exception) => this.Write("Error", exception.ToString());
		/// <inheritdoc/>
		public void WriteExceptionDebug(Exception exception) => this.Write("Debug", exception.ToString());
	}
}
