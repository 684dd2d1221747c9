using System.Text.RegularExpressions;

namespace LocalFileBackupPlugin
{
	/// <summary>
	/// Turns wildcard patterns into regular expressions
	/// </summary>
	public static class Wildcard
	{
		/// <summary>
		/// Converts a pattern with * (any characters) and ? (one character) into a Regex matching a whole name
		/// </summary>
		/// <param name="pattern">The wildcard pattern, such as *.log</param>
		/// <returns>The regular expression</returns>
		public static Regex ToRegex(string pattern)
		{
			return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
		}
	}
}
