// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
using System;

namespace ModuleShared
{
	/// <summary>
	/// Writes to the panel's log
	/// </summary>
	public interface ILogger
	{
		/// <summary>
		/// Logs information
		/// </summary>
		void Info(string message);
		/// <summary>
		/// Logs a warning
		/// </summary>
		void Warning(string message);
		/// <summary>
		/// Logs a detail for debugging
		/// </summary>
		void Debug(string message);
		/// <summary>
		/// Logs an error
		/// </summary>
		void Error(string message);
		/// <summary>
		/// Logs something a user did or caused
		/// </summary>
		void Activity(string message);
		/// <summary>
		/// Logs an exception as an error
		/// </summary>
		void WriteException(Exception exception);
		/// <summary>
		/// Logs an exception for debugging
		/// </summary>
		void WriteExceptionDebug(Exception exception);
	}
}
