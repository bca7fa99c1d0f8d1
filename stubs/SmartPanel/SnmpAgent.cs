// Stand-in for the SMART panel's SNMPv1 agent (a device; see README): answers GET of sysDescr, BER over UDP.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SmartPanel
{
	public static class SnmpAgent
	{
		public const string SysDescr = "1.3.6.1.2.1.1.1.0";
		private const byte Sequence = 0x30, Integer = 0x02, OctetString = 0x04, Null = 0x05, Oid = 0x06, GetRequest = 0xA0, GetResponse = 0xA2;
		private const int NoSuchName = 2;

		/// <summary>
		/// Binds the UDP port and answers requests in the background.
		/// </summary>
		public static void Start(IPEndPoint endPoint, string community, Func<string> sysDescr)
		{
			var udp = new UdpClient(endPoint);
			Task.Run(async () =>
			{
				while (true)
				{
					UdpReceiveResult request = await udp.ReceiveAsync();
					try
					{
						byte[] response = Answer(request.Buffer, community, sysDescr());
						if (response != null)
						{
							await udp.SendAsync(response, request.RemoteEndPoint);
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine($"SNMP: request dropped ({ex.Message})");
					}
				}
			});
		}

		/// <summary>
		/// The response to a GetRequest of SNMPv1 with the right community; null for anything else.
		/// </summary>
		public static byte[] Answer(byte[] request, string community, string sysDescr)
		{
			var message = new BerReader(new BerReader(request).Read(Sequence));
			long version = ToInteger(message.Read(Integer));
			byte[] communityBytes = message.Read(OctetString);
			// Only a GetRequest PDU is read here, so a GetNextRequest or SetRequest makes Read
			// throw, and Start drops the datagram with a console line; an SNMPv1 agent answers
			// those PDUs too, if only with an error status.
			var pdu = new BerReader(message.Read(GetRequest));
			if (version != 0 || Encoding.ASCII.GetString(communityBytes) != community)
			{
				return null;
			}
			long requestId = ToInteger(pdu.Read(Integer));
			pdu.Read(Integer);
			pdu.Read(Integer);
			var bindings = new BerReader(pdu.Read(Sequence));
			var answers = new List<byte[]>();
			int errorStatus = 0, errorIndex = 0;
			while (!bindings.End)
			{
				var binding = new BerReader(bindings.Read(Sequence));
				byte[] oid = binding.Read(Oid);
				bool known = DecodeOid(oid) == SysDescr;
				if (!known && errorStatus == 0)
				{
					errorStatus = NoSuchName;
					errorIndex = answers.Count + 1;
				}
				// When a name is unknown, this stub still fills the known bindings with the
				// sysDescr text and the unknown ones with NULL; an SNMPv1 agent sends back a
				// noSuchName response whose bindings are just as they came in the request.
				answers.Add(Tlv(Sequence, Tlv(Oid, oid), known ? Tlv(OctetString, Encoding.UTF8.GetBytes(sysDescr)) : Tlv(Null)));
			}
			return Tlv(Sequence, Tlv(Integer, FromInteger(version)), Tlv(OctetString, communityBytes),
				Tlv(GetResponse, Tlv(Integer, FromInteger(requestId)), Tlv(Integer, FromInteger(errorStatus)), Tlv(Integer, FromInteger(errorIndex)),
					Tlv(Sequence, answers.ToArray())));
		}

		public static string DecodeOid(byte[] content)
		{
			var parts = new List<long> { content[0] / 40, content[0] % 40 };
			long value = 0;
			for (int i = 1; i < content.Length; i++)
			{
				value = (value << 7) | (content[i] & 0x7Fu);
				if ((content[i] & 0x80) == 0)
				{
					parts.Add(value);
					value = 0;
				}
			}
			return string.Join(".", parts);
		}

		private static long ToInteger(byte[] content)
		{
			long value = (sbyte)content[0];
			for (int i = 1; i < content.Length; i++)
			{
				value = (value << 8) | content[i];
			}
			return value;
		}

		private static byte[] FromInteger(long value)
		{
			var bytes = new List<byte>();
			do
			{
				bytes.Insert(0, (byte)value);
				value >>= 8;
			}
			while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));
			return bytes.ToArray();
		}

		private static byte[] Tlv(byte tag, params byte[][] parts)
		{
			byte[] content = parts.SelectMany(part => part).ToArray();
			var result = new List<byte> { tag };
			if (content.Length < 0x80)
			{
				result.Add((byte)content.Length);
			}
			else
			{
				byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
				result.Add((byte)(0x80 | length.Length));
				result.AddRange(length);
			}
			result.AddRange(content);
			return result.ToArray();
		}

		/// <summary>
		/// Reads the definite-length TLVs of one BER content one after the other.
		/// </summary>
		private sealed class BerReader
		{
			private readonly byte[] data;
			private int position;

			public BerReader(byte[] data)
			{
				this.data = data;
			}

			public bool End => position >= data.Length;

			public byte[] Read(byte expectedTag)
			{
				if (data[position++] != expectedTag)
				{
					throw new InvalidDataException($"tag 0x{data[position - 1]:X2} where 0x{expectedTag:X2} was expected");
				}
				int length = data[position++];
				if (length >= 0x80)
				{
					int count = length & 0x7F;
					length = 0;
					for (int i = 0; i < count; i++)
					{
						length = (length << 8) | data[position++];
					}
				}
				byte[] content = data.AsSpan(position, length).ToArray();
				position += length;
				return content;
			}
		}
	}
}
