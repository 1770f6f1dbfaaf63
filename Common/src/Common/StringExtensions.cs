/*
 * String helpers: a configured path made absolute for this system (environment variables expanded,
 * either slash taken as the separator, relative paths resolved against the current folder), and a
 * string's UTF-8 bytes in Base64.
 */
using System;
using System.IO;
using System.Text;

namespace Common
{
	public static class StringExtensions
	{
		public static string ToSystemPath(this string path)
		{
			string expanded = Environment.ExpandEnvironmentVariables(path)
				.Replace('\\', Path.DirectorySeparatorChar)
				.Replace('/', Path.DirectorySeparatorChar);
			return Path.GetFullPath(expanded);
		}

		public static string Base64Encode(this string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}
	}
}
