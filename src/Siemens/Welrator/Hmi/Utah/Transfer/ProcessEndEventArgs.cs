using System;


namespace Siemens.Welrator.Hmi.Utah.Transfer
{
  /// <summary>
  /// Carries which process ended and its exit code. Both values are set once in the constructor and
  /// are read-only afterwards.
  /// </summary>
  public class ProcessEndEventArgs : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ProcessEndEventArgs"/> class.
    /// </summary>
    /// <param name="processName">Name of the process.</param>
    /// <param name="exitCode">The exit code.</param>
    public ProcessEndEventArgs(string processName, ExitCode exitCode)
    {
      InitEventArguments(processName, exitCode);
    }

    /// <summary>
    /// Inits the event arguments.
    /// </summary>
    /// <param name="processName">Name of the process.</param>
    /// <param name="exitCode">The exit code.</param>
    private void InitEventArguments(string processName, ExitCode exitCode)
    {
      ProcessName = processName;
      ProcessExitCode = exitCode;
    }

    /// <summary>
    /// Gets the name of the process.
    /// </summary>
    /// <value>The name of the process.</value>
    public string ProcessName { get; private set; }

    /// <summary>
    /// Gets the process exit code.
    /// </summary>
    /// <value>The process exit code.</value>
    public ExitCode ProcessExitCode { get; private set; }
  }
}
