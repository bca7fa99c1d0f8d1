// Stands in for the Lextm.SharpSnmpLib package (not served here): the BER encoding (X.690, definite lengths) of SNMPv1 messages.
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib
{
	internal static class Ber
	{
		internal static byte[] Tlv(int tag, params byte[][] contents)
		{
			int length = contents.Sum(c => c.Length);
			var result = new List<byte> { (byte)tag };
			if (length < 0x80)
			{
				result.Add((byte)length);
			}
			else
			{
				byte[] bytes = BitConverter.GetBytes(length).Reverse().SkipWhile(b => b == 0).ToArray();
				result.Add((byte)(0x80 | bytes.Length));
				result.AddRange(bytes);
			}
			foreach (byte[] c in contents)
			{
				result.AddRange(c);
			}
			return result.ToArray();
		}

		internal static byte[] Integer(int value)
		{
			// Two's complement, big-endian, without the leading bytes that only repeat the sign.
			byte[] bytes = BitConverter.GetBytes(value).Reverse().ToArray();
			int start = 0;
			while (start < 3 && ((bytes[start] == 0x00 && bytes[start + 1] < 0x80) || (bytes[start] == 0xFF && bytes[start + 1] >= 0x80)))
			{
				start++;
			}
			return Tlv((int)SnmpType.Integer32, bytes[start..]);
		}

		internal static byte[] Encode(ISnmpData data)
		{
			switch (data)
			{
				case Integer32 i:
					return Integer(i.Value);
				case OctetString s:
					return Tlv((int)SnmpType.OctetString, s.Raw);
				case ObjectIdentifier oid:
					var contents = new List<byte>();
					contents.AddRange(Base128(oid.Arcs[0] * 40 + oid.Arcs[1]));
					foreach (uint arc in oid.Arcs.Skip(2))
					{
						contents.AddRange(Base128(arc));
					}
					return Tlv((int)SnmpType.ObjectIdentifier, contents.ToArray());
				default:
					// Any type besides Integer32, OctetString and ObjectIdentifier is written here
					// with empty contents, so a Counter32, Gauge32, TimeTicks or IP address value
					// loses its value; SharpSnmpLib writes each type's own content bytes.
					return Tlv((int)data.TypeCode);
			}
		}

		private static IEnumerable<byte> Base128(uint value)
		{
			var groups = new Stack<byte>();
			groups.Push((byte)(value & 0x7F));
			while ((value >>= 7) != 0)
			{
				groups.Push((byte)(0x80 | (value & 0x7F)));
			}
			return groups;
		}

		internal static byte[] EncodeMessage(VersionCode version, OctetString community, SnmpPdu pdu)
		{
			byte[][] bindings = pdu.Variables.Select(v => Tlv((int)SnmpType.Sequence, Encode(v.Id), Encode(v.Data))).ToArray();
			return Tlv((int)SnmpType.Sequence,
				Integer((int)version),
				Encode(community),
				Tlv((int)pdu.TypeCode,
					Integer(pdu.RequestId),
					Integer(pdu.ErrorStatus.Value),
					Integer(pdu.ErrorIndex.Value),
					Tlv((int)SnmpType.Sequence, bindings)));
		}

		/// <summary>Decodes a whole SNMPv1 message; throws FormatException when the bytes are not one.</summary>
		internal static SnmpMessage DecodeMessage(byte[] buffer, int count)
		{
			var whole = new Reader(buffer, 0, count);
			Reader message = whole.Next(SnmpType.Sequence);
			if (!whole.AtEnd)
			{
				throw new FormatException("bytes after the message");
			}
			// This stub reads only the community-based layout of version, community and PDU;
			// SharpSnmpLib also parses SNMPv3 messages with their header and security parameters.
			var version = (VersionCode)AsInteger(message.Next(SnmpType.Integer32));
			var community = new OctetString(message.Next(SnmpType.OctetString).Contents());
			Reader pdu = message.Next(out int pduType);
			int requestId = AsInteger(pdu.Next(SnmpType.Integer32));
			int errorStatus = AsInteger(pdu.Next(SnmpType.Integer32));
			int errorIndex = AsInteger(pdu.Next(SnmpType.Integer32));
			Reader bindings = pdu.Next(SnmpType.Sequence);
			var variables = new List<Variable>();
			while (!bindings.AtEnd)
			{
				Reader binding = bindings.Next(SnmpType.Sequence);
				var id = AsObjectIdentifier(binding.Next(SnmpType.ObjectIdentifier));
				Reader value = binding.Next(out int valueType);
				variables.Add(new Variable(id, AsData((SnmpType)valueType, value)));
			}
			return new SnmpMessage(version, community, new SnmpPdu((SnmpType)pduType, requestId, new Integer32(errorStatus), new Integer32(errorIndex), variables));
		}

		private static ISnmpData AsData(SnmpType type, Reader value)
		{
			switch (type)
			{
				case SnmpType.Integer32:
					return new Integer32(AsInteger(value));
				case SnmpType.OctetString:
					return new OctetString(value.Contents());
				case SnmpType.ObjectIdentifier:
					return AsObjectIdentifier(value);
				case SnmpType.Null:
				case SnmpType.NoSuchObject:
				case SnmpType.NoSuchInstance:
				case SnmpType.EndOfMibView:
					return new EmptyData(type);
				// Counter32, Gauge32, TimeTicks, IpAddress, Counter64 and Opaque values throw
				// here, while SharpSnmpLib decodes each of them into its own data type.
				default:
					throw new FormatException($"unsupported value type 0x{(int)type:X2}");
			}
		}

		private static int AsInteger(Reader value)
		{
			byte[] bytes = value.Contents();
			if (bytes.Length == 0 || bytes.Length > 4)
			{
				throw new FormatException("not a 32-bit integer");
			}
			int result = (sbyte)bytes[0];
			foreach (byte b in bytes.Skip(1))
			{
				result = (result << 8) | b;
			}
			return result;
		}

		private static ObjectIdentifier AsObjectIdentifier(Reader value)
		{
			var arcs = new List<uint>();
			ulong current = 0;
			foreach (byte b in value.Contents())
			{
				current = (current << 7) | (uint)(b & 0x7F);
				if (current > uint.MaxValue)
				{
					throw new FormatException("object identifier arc too large");
				}
				if ((b & 0x80) == 0)
				{
					if (arcs.Count == 0)
					{
						uint first = Math.Min((uint)current / 40, 2);
						arcs.Add(first);
						arcs.Add((uint)current - first * 40);
					}
					else
					{
						arcs.Add((uint)current);
					}
					current = 0;
				}
			}
			if (arcs.Count == 0 || current != 0)
			{
				throw new FormatException("truncated object identifier");
			}
			return new ObjectIdentifier(arcs.ToArray());
		}

		/// <summary>Reads the TLVs one after another within [offset, end).</summary>
		private sealed class Reader
		{
			private readonly byte[] buffer;
			private int offset;
			private readonly int end;

			internal Reader(byte[] buffer, int offset, int end)
			{
				this.buffer = buffer;
				this.offset = offset;
				this.end = end;
			}

			internal bool AtEnd => offset >= end;

			internal byte[] Contents()
			{
				return buffer[offset..end];
			}

			/// <summary>The contents of the next TLV, which must carry the expected tag.</summary>
			internal Reader Next(SnmpType expected)
			{
				Reader contents = Next(out int tag);
				if (tag != (int)expected)
				{
					throw new FormatException($"expected tag 0x{(int)expected:X2}, found 0x{tag:X2}");
				}
				return contents;
			}

			/// <summary>The contents of the next TLV, whatever its tag.</summary>
			internal Reader Next(out int tag)
			{
				if (end - offset < 2)
				{
					throw new FormatException("truncated");
				}
				tag = buffer[offset++];
				int length = buffer[offset++];
				if (length == 0x80)
				{
					throw new FormatException("indefinite length");
				}
				if (length > 0x80)
				{
					int count = length & 0x7F;
					if (count > 3 || end - offset < count)
					{
						throw new FormatException("bad length");
					}
					length = 0;
					for (int i = 0; i < count; i++)
					{
						length = (length << 8) | buffer[offset++];
					}
				}
				if (end - offset < length)
				{
					throw new FormatException("truncated");
				}
				var contents = new Reader(buffer, offset, offset + length);
				offset += length;
				return contents;
			}
		}
	}
}
