// Stand-in for the engineering system's framework: its zip helper and its kernel32 wrappers (managed here:
// no 8.3 names on this system, the path comes back as it is).
using System.IO.Compression;
using System.Text;

namespace Siemens.Welrator.Hmi.Utah.Common.Utils.Helpers
{
	public interface IZipper
	{
		string DestinationPathUnzip { get; set; }

		string SourceFileUnZip { get; set; }

		void UnZip();
	}

	public class Zipper : IZipper
	{
		public string DestinationPathUnzip { get; set; }

		public string SourceFileUnZip { get; set; }

		public void UnZip()
		{
			ZipFile.ExtractToDirectory(SourceFileUnZip, DestinationPathUnzip, true);
		}
	}
}

namespace Siemens.Welrator.Hmi.Utah.Common.Utils.Win32
{
	public static class Kernel32
	{
		public static uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferLength)
		{
			return CopyPath(longPath, shortPath, (int)bufferLength);
		}

		public static uint GetLongPathName(string shortPath, StringBuilder longPath, int bufferLength)
		{
			return CopyPath(shortPath, longPath, bufferLength);
		}

		private static uint CopyPath(string path, StringBuilder buffer, int bufferLength)
		{
			if (!File.Exists(path) && !Directory.Exists(path))
			{
				return 0;
			}
			if (path.Length >= bufferLength)
			{
				return (uint)path.Length + 1;
			}
			buffer.Clear().Append(path);
			return (uint)path.Length;
		}
	}
}
