using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZP900_SO_Driver {
    /// <summary>
    /// Wraps the hid.dll functions that ScaleSO uses to identify the scale and to exchange
    /// reports with it.
    /// </summary>
    public class Hid {
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDD_ATTRIBUTES {
            public int Size;
            public ushort VendorID;
            public ushort ProductID;
            public ushort VersionNumber;
        }

        /// <summary>
        /// Report lengths include the report ID in byte 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_CAPS {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        // Fields, not properties, so that ScaleSO can pass DeviceAttributes by ref.
        public HIDD_ATTRIBUTES DeviceAttributes;
        public HIDP_CAPS Capabilities;

        // The HidD_ functions that answer success return a one-byte BOOLEAN, hence U1.
        [DllImport("hid.dll", SetLastError = true)]
        public static extern void HidD_GetHidGuid(ref Guid HidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_GetAttributes(SafeFileHandle HidDeviceObject, ref HIDD_ATTRIBUTES Attributes);

        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool HidD_GetPreparsedData(SafeFileHandle HidDeviceObject, ref IntPtr PreparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        static extern int HidP_GetCaps(IntPtr PreparsedData, ref HIDP_CAPS Capabilities);

        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool HidD_FreePreparsedData(IntPtr PreparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool HidD_GetInputReport(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool HidD_SetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

        /// <summary>
        /// Returns the device's capabilities, all zero when they can't be read.
        /// </summary>
        public HIDP_CAPS GetDeviceCapabilities(SafeFileHandle hidHandle) {
            IntPtr preparsedData = IntPtr.Zero;
            HIDP_CAPS capabilities = new HIDP_CAPS();

            if (HidD_GetPreparsedData(hidHandle, ref preparsedData)) {
                HidP_GetCaps(preparsedData, ref capabilities);
                HidD_FreePreparsedData(preparsedData);
            }
            return capabilities;
        }

        /// <summary>
        /// Byte 0 of inputReportBuffer names the report to fetch; the device fills the rest.
        /// </summary>
        public bool GetInputReportViaControlTransfer(SafeFileHandle hidHandle, ref byte[] inputReportBuffer) {
            return HidD_GetInputReport(hidHandle, inputReportBuffer, inputReportBuffer.Length);
        }

        /// <summary>
        /// Byte 0 of outFeatureReportBuffer is the report ID.
        /// </summary>
        public bool SendFeatureReport(SafeFileHandle hidHandle, byte[] outFeatureReportBuffer) {
            return HidD_SetFeature(hidHandle, outFeatureReportBuffer, outFeatureReportBuffer.Length);
        }
    }
}
