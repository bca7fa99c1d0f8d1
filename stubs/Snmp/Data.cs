// Stands in for the Lextm.SharpSnmpLib package (not served here): the SNMP data types that the sources use.
using System.Text;

namespace Lextm.SharpSnmpLib
{
	/// <summary>SNMP versions as the message's version field carries them (RFC 1157: version-1 = 0).</summary>
	public enum VersionCode
	{
		V1 = 0
	}

	/// <summary>The BER tags of the types and PDUs this client encodes and decodes.</summary>
	public enum SnmpType
	{
		Integer32 = 0x02,
		OctetString = 0x04,
		Null = 0x05,
		ObjectIdentifier = 0x06,
		Sequence = 0x30,
		NoSuchObject = 0x80,
		NoSuchInstance = 0x81,
		EndOfMibView = 0x82,
		GetRequestPdu = 0xA0,
		GetResponsePdu = 0xA2
	}

	/// <summary>The error-status values of RFC 1157.</summary>
	public enum ErrorCode
	{
		NoError = 0,
		TooBig = 1,
		NoSuchName = 2,
		BadValue = 3,
		ReadOnly = 4,
		GenError = 5
	}

	public interface ISnmpData
	{
		SnmpType TypeCode { get; }
	}

	public interface ISnmpPdu
	{
		IList<Variable> Variables { get; }

		Integer32 ErrorStatus { get; }
	}

	public sealed class Integer32 : ISnmpData
	{
		internal Integer32(int value)
		{
			Value = value;
		}

		internal int Value { get; }

		public SnmpType TypeCode => SnmpType.Integer32;

		public ErrorCode ToErrorCode()
		{
			return (ErrorCode)Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public sealed class OctetString : ISnmpData
	{
		internal OctetString(byte[] raw)
		{
			Raw = raw;
		}

		public OctetString(string s) : this(Encoding.UTF8.GetBytes(s))
		{
		}

		internal byte[] Raw { get; }

		public SnmpType TypeCode => SnmpType.OctetString;

		public override string ToString()
		{
			return Encoding.UTF8.GetString(Raw);
		}
	}

	public sealed class ObjectIdentifier : ISnmpData
	{
		internal ObjectIdentifier(uint[] arcs)
		{
			if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
			{
				throw new ArgumentException("an object identifier has at least two arcs, the first 0, 1 or 2");
			}
			Arcs = arcs;
		}

		public ObjectIdentifier(string id) : this(id.Split('.').Select(uint.Parse).ToArray())
		{
		}

		internal uint[] Arcs { get; }

		public SnmpType TypeCode => SnmpType.ObjectIdentifier;

		public override string ToString()
		{
			return string.Join(".", Arcs);
		}
	}

	/// <summary>A value without contents: NULL, or one of the exceptions noSuchObject, noSuchInstance, endOfMibView.</summary>
	internal sealed class EmptyData : ISnmpData
	{
		internal EmptyData(SnmpType typeCode)
		{
			TypeCode = typeCode;
		}

		public SnmpType TypeCode { get; }

		public override string ToString()
		{
			return TypeCode.ToString();
		}
	}

	/// <summary>A variable binding: the name and its value (NULL in a request).</summary>
	public sealed class Variable
	{
		public Variable(ObjectIdentifier id) : this(id, new EmptyData(SnmpType.Null))
		{
		}

		internal Variable(ObjectIdentifier id, ISnmpData data)
		{
			Id = id;
			Data = data;
		}

		public ObjectIdentifier Id { get; }

		public ISnmpData Data { get; }

		public override string ToString()
		{
			return $"Variable: Id: {Id}; Data: {Data}";
		}
	}
}
