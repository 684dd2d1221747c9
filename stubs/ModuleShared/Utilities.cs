// Stand-in for the panel's SDK (ModuleShared), which is not to be had: only what LocalFileBackupPlugin calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ionic.Zip;

namespace ModuleShared
{
	/// <summary>
	/// Helpers shared by the panel's modules and plugins
	/// </summary>
	public static class Utilities
	{
		/// <summary>
		/// The system utilities that may be run
		/// </summary>
		public enum UnixUtils
		{
			/// <summary>
			/// Changes a file's mode bits
			/// </summary>
			chmod
		}

		private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

		/// <summary>
		/// Replaces each {Member} of a format with the value of that member of an object
		/// </summary>
		/// <param name="source">The object whose members are merged</param>
		/// <param name="format">The format</param>
		/// <param name="ThrowOnMissing">Whether a {Member} that the object lacks throws, rather than being left as it is</param>
		/// <returns>The merged string</returns>
		public static string MergeMembersIntoFormat(this object source, string format, bool ThrowOnMissing)
		{
			return Regex.Replace(format, @"\{(\w+)\}", match =>
			{
				var property = source.GetType().GetProperty(match.Groups[1].Value);
				if (property == null)
				{
					return ThrowOnMissing ? throw new KeyNotFoundException($"No member {match.Value}") : match.Value;
				}
				return property.GetValue(source)?.ToString() ?? "";
			});
		}

		/// <summary>
		/// Runs an action on each item
		/// </summary>
		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
			{
				action(item);
			}
		}

		/// <summary>
		/// Raises an event so that a failing handler does not stop the others
		/// </summary>
		public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
		{
			foreach (EventHandler<T> each in handler.GetInvocationList())
			{
				try
				{
					each(sender, args);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine($"Event handler failed: {e.Message}");
				}
			}
		}

		/// <summary>
		/// Writes a size for people, such as 1.5 MB
		/// </summary>
		/// <param name="bytes">The size in bytes</param>
		/// <param name="decimals">How many decimal places to keep</param>
		public static string GetFriendlyFileSize(double bytes, int decimals)
		{
			var unit = 0;
			while (Math.Abs(bytes) >= 1024 && unit < SizeUnits.Length - 1)
			{
				bytes /= 1024;
				unit++;
			}
			return $"{Math.Round(bytes, decimals)} {SizeUnits[unit]}";
		}

		/// <summary>
		/// Runs a system utility and waits for it to exit
		/// </summary>
		/// <param name="utility">The utility</param>
		/// <param name="arguments">Its arguments, quoted as on a command line</param>
		/// <param name="workingDirectory">The folder it runs in</param>
		/// <returns>Its exit code</returns>
		public static int RunUtility(UnixUtils utility, string arguments, string workingDirectory)
		{
			using (var process = Process.Start(new ProcessStartInfo(utility.ToString(), arguments) { WorkingDirectory = workingDirectory }))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Reads the rest of a stream as UTF-8 text
		/// </summary>
		public static string ReadToEnd(this Stream stream)
		{
			using (var reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Extracts every entry of a zip file in the background; progress comes through the zip's ExtractProgress event
		/// </summary>
		/// <param name="zip">The zip file</param>
		/// <param name="path">The folder to extract into</param>
		/// <param name="action">What to do with a file that exists already</param>
		/// <param name="task">The task that the extraction is part of</param>
		public static Task ExtractAllAsync(this ZipFile zip, string path, ExtractExistingFileAction action, RunningTask task)
		{
			return Task.Run(() => zip.ExtractAll(path, action));
		}
	}
}
