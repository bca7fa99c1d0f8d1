using Siemens.Welrator.Hmi.Utah.Common.Base;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// The status events of a transfer service.
    /// </summary>
    public interface ITransferStatus
    {
        event TransferMessageEventHandler TransferServiceMessage;

        event TransferMessageBoxEventHandler TransferServiceMessageBox;

        event TransferStatusEventHandler TransferServiceStatus;

        event TransferFinishedEventHandler TransferServiceFinished;

        event TransferInputEventHandler TransferServiceInput;

        event EnableCancelEventHandler TransferServiceEnableCancel;

        event TransferSetTextEventHandler TransferServiceSetText;
    }

    /// <summary>
    /// The status events of the transfer service of the SMART panels.
    /// </summary>
    public interface ITransferStatus2 : ITransferStatus
    {
    }
}
