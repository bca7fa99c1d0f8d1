/*
 * Settings snapshot: a date-time held as a long, plus network discovery and remote account flags.
 */
using System;
using System.Text.Json;

namespace TransferClientLib
{
    public class SettingInfo
    {
        public long DateTime { get; set; }
        public bool NetworkDiscovery { get; set; }
        public bool HaveRemoteAccount { get; set; }
    }
}
