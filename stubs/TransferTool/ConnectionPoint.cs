// Stand-in for TransferTool.exe's COM connection points: the managed IConnectionPointContainer/IConnectionPoint of the server's ITransferEvents source.
using System.Runtime.InteropServices.ComTypes;

namespace TransferToolLib
{
	internal class ConnectionPoint : IConnectionPoint
	{
		private readonly IConnectionPointContainer container;
		private readonly Dictionary<int, ITransferEvents> sinks = new Dictionary<int, ITransferEvents>();
		private int nextCookie = 1;

		public ConnectionPoint(IConnectionPointContainer container)
		{
			this.container = container;
		}

		public ITransferEvents[] Sinks
		{
			get { lock (sinks) { return sinks.Values.ToArray(); } }
		}

		public void Advise(object pUnkSink, out int pdwCookie)
		{
			if (pUnkSink is not ITransferEvents sink)
				throw new InvalidCastException("The sink does not implement ITransferEvents.");
			lock (sinks)
			{
				pdwCookie = nextCookie++;
				sinks.Add(pdwCookie, sink);
			}
		}

		public void Unadvise(int dwCookie)
		{
			lock (sinks)
			{
				if (!sinks.Remove(dwCookie))
					throw new ArgumentException("Unknown cookie " + dwCookie, nameof(dwCookie));
			}
		}

		public void GetConnectionInterface(out Guid pIID)
		{
			pIID = typeof(ITransferEvents).GUID;
		}

		public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
		{
			ppCPC = container;
		}

		public void EnumConnections(out IEnumConnections ppEnum)
		{
			// This stub hands back a null enumerator with no failure. A COM connection point
			// instead hands out an enumerator of its advised connections or fails with E_NOTIMPL.
			ppEnum = null;
		}
	}
}
