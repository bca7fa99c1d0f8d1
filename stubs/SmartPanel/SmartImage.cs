// Stand-in for the header of the SMART panel's image, backup and package files (the format of FORMAT.md; see README).
using System.Text;

namespace SmartPanel
{
	public static class SmartImage
	{
		public const string Magic = "SMARTIMAGE";

		public static readonly string[] Keys =
		{
			"Artifact_TemplateName", "Artifact_RestoreAfter", "Firmware_SupportedFeatures", "Version_ReleaseNo", "Version_Build", "Version_BuildDate"
		};

		public static byte[] Header(Dictionary<string, string> values)
		{
			var text = new StringBuilder(Magic + "\n");
			foreach (string key in Keys)
			{
				text.Append(key).Append('=').Append(values.GetValueOrDefault(key, "")).Append('\n');
			}
			return Encoding.UTF8.GetBytes(text.Append('\n').ToString());
		}

		/// <summary>
		/// Reads the header and leaves the stream at the first byte of the payload.
		/// Every key is in the result (missing ones empty); null when the stream holds no SMARTIMAGE header.
		/// </summary>
		public static Dictionary<string, string> Read(Stream stream)
		{
			var values = Keys.ToDictionary(key => key, key => "");
			var line = new List<byte>();
			bool first = true;
			for (int count = 0; count < 65536; count++)
			{
				int b = stream.ReadByte();
				if (b < 0)
				{
					return null;
				}
				if (b != '\n')
				{
					line.Add((byte)b);
					continue;
				}
				string text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
				line.Clear();
				if (first)
				{
					if (text != Magic)
					{
						return null;
					}
					first = false;
				}
				else if (text.Length == 0)
				{
					return values;
				}
				else if (text.IndexOf('=') > 0)
				{
					values[text.Substring(0, text.IndexOf('='))] = text.Substring(text.IndexOf('=') + 1);
				}
			}
			return null;
		}
	}
}
