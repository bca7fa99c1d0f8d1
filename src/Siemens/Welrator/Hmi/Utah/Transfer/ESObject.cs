/*
 * Sequential Unicode layout that matches a native archive header: each string is marshalled as a
 * fixed inline UTF-16 buffer, 256 characters for the artifact and firmware fields and 64 for the
 * version fields.
 */
using System.Runtime.InteropServices;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Header of an image or backup archive, filled by OmsFileParser.dll.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ESObject
    {
        /// <summary>
        /// ByValTStr's SizeConst counts the terminating null, so at most SizeConst minus one
        /// characters reach native memory.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Artifact_TemplateName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Artifact_RestoreAfter;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Firmware_SupportedFeatures;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Version_ReleaseNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Version_Build;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Version_BuildDate;
    }
}
