// Stands in for the Lextm.SharpSnmpLib package (not served here): SNMPv1 messages, and the GET request sent over UDP.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging
{
	public interface IScope
	{
		ISnmpPdu Pdu { get; }
	}

	public interface ISnmpMessage
	{
		IScope Scope { get; }
	}

	public static class SnmpMessageExtension
	{
		public static ISnmpPdu Pdu(this ISnmpMessage message)
		{
			return message.Scope.Pdu;
		}
	}

	/// <summary>An error reported by an agent.</summary>
	public sealed class ErrorException : Exception
	{
		private ErrorException(string message) : base(message)
		{
		}

		public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
		{
			ISnmpPdu pdu = body.Pdu();
			return new ErrorException($"{message}: agent {agent}, error status {pdu.ErrorStatus.ToErrorCode()}");
		}
	}

	/// <summary>The PDU of a v1 message (RFC 1157: request-id, error-status, error-index, variable-bindings).</summary>
	internal sealed class SnmpPdu : ISnmpPdu, IScope
	{
		internal SnmpPdu(SnmpType typeCode, int requestId, Integer32 errorStatus, Integer32 errorIndex, IList<Variable> variables)
		{
			TypeCode = typeCode;
			RequestId = requestId;
			ErrorStatus = errorStatus;
			ErrorIndex = errorIndex;
			Variables = variables;
		}

		internal SnmpType TypeCode { get; }

		internal int RequestId { get; }

		public Integer32 ErrorStatus { get; }

		internal Integer32 ErrorIndex { get; }

		public IList<Variable> Variables { get; }

		// A v1 message has no scope of its own: the PDU is all it holds.
		ISnmpPdu IScope.Pdu => this;
	}

	/// <summary>A message received from an agent.</summary>
	internal sealed class SnmpMessage : ISnmpMessage
	{
		internal SnmpMessage(VersionCode version, OctetString community, SnmpPdu pdu)
		{
			Version = version;
			Community = community;
			Pdu = pdu;
		}

		internal VersionCode Version { get; }

		internal OctetString Community { get; }

		internal SnmpPdu Pdu { get; }

		public IScope Scope => Pdu;
	}

	public sealed class GetRequestMessage : ISnmpMessage
	{
		private readonly VersionCode version;
		private readonly OctetString community;
		private readonly SnmpPdu pdu;

		public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
		{
			this.version = version;
			this.community = community;
			pdu = new SnmpPdu(SnmpType.GetRequestPdu, requestId, new Integer32(0), new Integer32(0), variables);
		}

		public IScope Scope => pdu;

		/// <summary>
		/// Sends the request to the agent and waits up to <paramref name="timeout"/> milliseconds for the response
		/// with the same request id; throws TimeoutException when none comes, SocketException when the port is closed.
		/// </summary>
		public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
		{
			using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			socket.Connect(receiver);
			socket.Send(Ber.EncodeMessage(version, community, pdu));
			var buffer = new byte[65535];
			var watch = Stopwatch.StartNew();
			while (true)
			{
				int left = timeout - (int)watch.ElapsedMilliseconds;
				if (left <= 0)
				{
					throw new TimeoutException($"no response from {receiver} within {timeout} ms");
				}
				socket.ReceiveTimeout = left;
				int count;
				try
				{
					count = socket.Receive(buffer);
				}
				catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
				{
					throw new TimeoutException($"no response from {receiver} within {timeout} ms", ex);
				}
				SnmpMessage response;
				try
				{
					response = Ber.DecodeMessage(buffer, count);
				}
				catch (FormatException)
				{
					continue;
				}
				if (response.Version == version && response.Pdu.TypeCode == SnmpType.GetResponsePdu && response.Pdu.RequestId == pdu.RequestId)
				{
					return response;
				}
			}
		}
	}
}
