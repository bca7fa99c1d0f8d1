// Stand-in for TransferTool.exe's type library (TransferToolLib): the event interface the COM server calls back on its advised sinks.
using System.Runtime.InteropServices;

namespace TransferToolLib
{
	[Guid("5B0E4A3C-2D7F-4C1B-9E6A-7F3D2C1B0A98")]
	public interface ITransferEvents
	{
		void TransferMessage(string sMessage);
		void TransferStatus(short status);
		void TransferFinished(ENTRCE_RESULT result);
		int TransferMessageBox(string sMessage, string sCaption, int lastError, int lType, int lDefaultButton);
		string TransferInput(string sMessage, string sCaption);
		void SetInfoText(string text);
		void EnableCancel(int bState);
	}

	public delegate void TransferClass_FinishedEventHandler(ENTRCE_RESULT result);
}
