// Stand-in for the engineering system's framework: writes a bitmap as a 24-bit PCX file (RLE, three planes).
using System.Drawing;

namespace Siemens.Welrator.Hmi.Utah.Text
{
	public static class PcxConverter
	{
		public class PcxConverterException : Exception
		{
			public PcxConverterException(string message, Exception innerException) : base(message, innerException)
			{
			}
		}

		public static void Write(Bitmap bitmap, string fileName)
		{
			try
			{
				WritePcx(bitmap, fileName);
			}
			catch (Exception ex)
			{
				throw new PcxConverterException("The bitmap could not be written as PCX file " + fileName, ex);
			}
		}

		private static void WritePcx(Bitmap bitmap, string fileName)
		{
			int width = bitmap.Width;
			int height = bitmap.Height;
			int bytesPerLine = (width + 1) & ~1;

			using var writer = new BinaryWriter(File.Create(fileName));
			writer.Write((byte)10); // manufacturer
			writer.Write((byte)5); // version
			writer.Write((byte)1); // RLE encoding
			writer.Write((byte)8); // bits per pixel and plane
			writer.Write((ushort)0);
			writer.Write((ushort)0);
			writer.Write((ushort)(width - 1));
			writer.Write((ushort)(height - 1));
			writer.Write((ushort)96);
			writer.Write((ushort)96);
			writer.Write(new byte[48]); // 16-colour palette, unused
			writer.Write((byte)0);
			writer.Write((byte)3); // planes
			writer.Write((ushort)bytesPerLine);
			writer.Write((ushort)1); // colour palette info
			writer.Write(new byte[58]);

			var plane = new byte[bytesPerLine];
			for (int y = 0; y < height; y++)
			{
				for (int channel = 0; channel < 3; channel++)
				{
					for (int x = 0; x < width; x++)
					{
						Color color = bitmap.GetPixel(x, y);
						plane[x] = channel == 0 ? color.R : channel == 1 ? color.G : color.B;
					}
					WriteRunLength(writer, plane);
				}
			}
		}

		private static void WriteRunLength(BinaryWriter writer, byte[] line)
		{
			for (int i = 0; i < line.Length;)
			{
				int run = 1;
				while (i + run < line.Length && run < 63 && line[i + run] == line[i])
				{
					run++;
				}
				if (run > 1 || line[i] >= 0xC0)
				{
					writer.Write((byte)(0xC0 | run));
				}
				writer.Write(line[i]);
				i += run;
			}
		}
	}
}
