/*
 * Declares P/Invoke entry points for computing a relative path between two locations and for
 * attaching to or creating a console, plus the attribute flags the path call takes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Update
{
	internal static class Win32API
	{
		public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

		public const uint FILE_ATTRIBUTE_NORMAL = 0x80;

		/// <summary>
		/// CharSet.Auto marshals these strings as Unicode on current Windows.
		/// </summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
		public static extern bool PathRelativePathTo(StringBuilder pszPath, string pszFrom, uint dwAttrFrom, string pszTo, uint dwAttrTo);

		[DllImport("kernel32.dll")]
		public static extern bool AttachConsole(int dwProcessId);

		[DllImport("kernel32.dll")]
		public static extern bool AllocConsole();
	}
}
