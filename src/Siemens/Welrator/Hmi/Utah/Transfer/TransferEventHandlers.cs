/*
 * Delegate types for the transfer status events: the message box and input handlers return the
 * user's answer to the service, an int code and a string, while the others only notify.
 */
namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public delegate void TransferMessageEventHandler(MessageSeverity severity, string message);

    public delegate int TransferMessageBoxEventHandler(string message, string caption, int lastError, int type, int defaultButton);

    public delegate void TransferStatusEventHandler(short status);

    public delegate void TransferFinishedEventHandler(bool success);

    public delegate string TransferInputEventHandler(string message, string caption);

    public delegate void TransferSetTextEventHandler(string text);
}
