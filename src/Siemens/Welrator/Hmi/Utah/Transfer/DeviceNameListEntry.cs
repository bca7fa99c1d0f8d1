/*
 * Holds five name strings for one device-name-list entry; each starts as an empty string rather
 * than null, so readers can use them without null checks.
 */
using System;


namespace Siemens.Welrator.Hmi.Utah.Transfer
{
  /// <summary>
  /// Represents a DeviceNameList entry.
  /// </summary>
  public class DeviceNameListEntry
  {
    #region public members
    public string OfficialName   = String.Empty;
    public string InternalName   = String.Empty;
    public string ProToolName    = String.Empty;
    public string ProSaveName    = String.Empty;
    public string RTName         = String.Empty;
    #endregion public members

  }
}
