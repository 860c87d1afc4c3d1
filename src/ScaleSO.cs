/*
 * Implements an OPOS scale service object that talks to a USB HID scale through input, feature and
 * control-transfer reports. OpenService finds the device by scanning HID interfaces for one of two
 * vendor/product ID pairs. ClaimDevice must follow, and then DeviceEnabled must be set through
 * SetPropertyNumber, before ReadWeight or ZeroScale do any I/O; both check open, claimed and
 * enabled in that order. ReadWeight fetches a status report and then a weight report, parses their
 * ASCII fields into the shared myStatus and myWeight structs, and maps the status flags to result
 * codes. Most members record their outcome in myResultCode, which the ResultCode property reads
 * back, and caught exception messages go to lastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Collections;

namespace ZP900_SO_Driver {
    [GuidAttribute("53E08B58-730A-453D-9AAC-0D188198330E"), ClassInterface(ClassInterfaceType.None)]

    public partial class ScaleSO : IOPOSScale {
        /// <summary>
        /// Standard OPOS result codes returned by the public methods and stored in myResultCode;
        /// OPOS_E_EXTENDED means the detail is in myResultCodeExtended.
        /// </summary>
        const int OPOS_E_SUCCESS = 0;
        const int OPOS_E_CLOSED = 101;
        const int OPOS_E_CLAIMED = 102;
        const int OPOS_E_NOTCLAIMED = 103;
        const int OPOS_E_NOSERVICE = 104;
        const int OPOS_E_DISABLED = 105;
        const int OPOS_E_ILLEGAL = 106;
        const int OPOS_E_NOHARDWARE = 107;
        const int OPOS_E_OFFLINE = 108;
        const int OPOS_E_NOEXIST = 109;
        const int OPOS_E_EXISTS = 110;
        const int OPOS_E_FAILURE = 111;
        const int OPOS_E_TIMEOUT = 112;
        const int OPOS_E_BUSY = 113;
        const int OPOS_E_EXTENDED = 114;

    //SCAL weight unit values
        const int SCAL_WU_GRAM = 1;
        const int SCAL_WU_KILOGRAM = 2;
        const int SCAL_WU_OUNCE = 3;
        const int SCAL_WU_POUND = 4;

        /// <summary>
        /// OPOS_PR_NONE is what CapPowerReporting returns and OPOS_PS_UNKNOWN is what PowerState
        /// returns.
        /// </summary>
        const int OPOS_PR_NONE = 0;
        const int OPOS_PS_UNKNOWN = 2000;

    //Property Constants
        const int PIDX_NUMBER            = 0;
        /// <summary>
        /// String property indexes start at this base so they never collide with number indexes;
        /// GetPropertyString and SetPropertyString switch on PIDX_STRING + 1 through + 4.
        /// </summary>
        const int PIDX_STRING            = 1000000;

    //A single UPOS Number property
        const int PIDX_Claimed            = PIDX_NUMBER + 1;
        const int PIDX_DataEventEnabled   = PIDX_NUMBER + 2;
        const int PIDX_DeviceEnabled      = PIDX_NUMBER + 3;
        const int PIDX_FreezeEvents       = PIDX_NUMBER + 4;
        const int PIDX_OutputID           = PIDX_NUMBER + 5;
        const int PIDX_ResultCode         = PIDX_NUMBER + 6;
        const int PIDX_ResultCodeExtended = PIDX_NUMBER + 7;
        const int PIDX_ServiceObjectVersion = PIDX_NUMBER + 8;
        const int PIDX_State              = PIDX_NUMBER + 9;
        const int PIDX_AutoDisable        = PIDX_NUMBER + 10;
        const int PIDX_BinaryConversion   = PIDX_NUMBER + 11;
        const int PIDX_DataCount          = PIDX_NUMBER + 12;
        const int PIDX_PowerNotify        = PIDX_NUMBER + 13;
        const int PIDX_PowerState         = PIDX_NUMBER + 14;

        /// <summary>
        /// Capability indexes sit 501 above their base, keeping them apart from ordinary
        /// properties; the scale capabilities below follow the same pattern from PIDX_SCAL.
        /// </summary>
        const int PIDX_CapPowerReporting  = PIDX_NUMBER + 501;

    //UPOS String Properties
        const int PIDX_CheckHealthText        = PIDX_STRING + 1;
        const int PIDX_DeviceDescription      = PIDX_STRING + 2;
        const int PIDX_DeviceName             = PIDX_STRING + 3;
        const int PIDX_ServiceObjectDescription = PIDX_STRING + 4;

    //SCAL
    //
    //A UPOS Number property for this specific device type

        const int PIDX_SCAL = 9000;

        /// <summary>
        /// Scale-specific number property indexes start at 9000, above all the common ones.
        /// </summary>
        const int PIDXScal_MaximumWeight  = PIDX_SCAL + 1;
        const int PIDXScal_WeightUnits    = PIDX_SCAL + 2;
        /// <summary>
        /// PIDXScal_WeightUnits and PIDXScal_WeightUnit share 9002, so GetPropertyNumber, which
        /// matches WeightUnits, and SetPropertyNumber, which matches WeightUnit, handle the same
        /// index.
        /// </summary>
        const int PIDXScal_WeightUnit     = PIDX_SCAL + 2;
        const int PIDXScal_AsyncMode      = PIDX_SCAL + 3;
        const int PIDXScal_MaxDisplayTextChars = PIDX_SCAL + 4;
        const int PIDXScal_TareWeight     = PIDX_SCAL + 5;

    // Device dependent Capability Properties 

        const int PIDXScal_CapDisplay = PIDX_SCAL + 501; 
        const int PIDXScal_CapDisplayText = PIDX_SCAL + 502; 
        const int PIDXScal_CapPriceCalculating = PIDX_SCAL + 503; 
        const int PIDXScal_CapTareWeight = PIDX_SCAL + 504;        
        const int PIDXScal_CapZeroScale = PIDX_SCAL + 505; 

        //UPOS
        //
        //Number Properties

        const int OPOS_S_CLOSED = 1;
        /// <summary>
        /// OPOS device states; of these, only OPOS_S_IDLE is returned, by State.
        /// </summary>
        const int OPOS_S_IDLE = 2;
        const int OPOS_S_BUSY = 3;
        const int OPOS_S_ERROR = 4;

    //UPOS constant values
        const int WT_NOERROR                        = 0;

        /// <summary>
        /// Extended codes that ReadWeight places in myResultCodeExtended when myResultCode is
        /// OPOS_E_EXTENDED; of these, only NOTSTABLE, WEIGHTISZERO, BELOWZERO, OTHERERROR and
        /// OVERWEIGHT are ever assigned, with WT_NOERROR on success.
        /// </summary>
        const int WT_ESCAL_NOTSTABLE                = 1;
        const int WT_ESCAL_WEIGHTISZERO             = 2;
        const int WT_ESCAL_BELOWZERO                = 3;
        const int WT_ESCAL_TXDFAILED                = 4;
        const int WT_ESCAL_RXDBADPACKET             = 5;
        const int WT_ESCAL_RXDINVALIDCOMMAND        = 6;
        const int WT_ESCAL_RXDTIMEOUT               = 7;
        const int WT_ESCAL_CALIBRATIONERROR         = 8;
        const int WT_ESCAL_INITIALZEROERROR         = 9;
        const int WT_ESCAL_READTIMEOUT              = 10;
        const int WT_ESCAL_NULL                     = 11;
        const int WT_ESCAL_OTHERERROR               = 99;

        const int WT_ESCAL_OVERWEIGHT               = 201;

    //ZPOS values used
        const int WT_MfgCmd_SIOProtocol             = 1;
        /// <summary>
        /// DirectIO command numbers; only 0Wt_Valid and 0Wt_NotValid are handled, and any other
        /// command, including the others listed here, yields OPOS_E_NOHARDWARE.
        /// </summary>
        const int WT_MfgCmd_0Wt_Valid               = 2;
        const int WT_MfgCmd_0Wt_NotValid            = 3;
        const int WT_MfgCmd_EnableTransactionLatch  = 4;
        const int WT_MfgCmd_DisableTransactionLatch = 5;
        const int WT_MfgCmd_ReadTransaction         = 6;

        /// <summary>
        /// Handle to the opened HID device; Open assigns it while probing candidates and Close
        /// releases it, and every report read or write goes through it.
        /// </summary>
        private SafeFileHandle hidHandle;
        /// <summary>
        /// Set by Open only when an opened device's attributes match one of the two accepted
        /// vendor/product ID pairs.
        /// </summary>
        private bool myDeviceDetected;

        /// <summary>
        /// Two accepted vendor/product ID pairs, set in the constructor; Open accepts a device
        /// whose attributes match either pair.
        /// </summary>
        private readonly int myProductID,
                             myVendorID,
                             myProductOldID,
                             myVendorOldID;

        /// <summary>
        /// Open passes it the HID interface GUID and an array to be filled with device path names.
        /// </summary>
        private DeviceManagement MyDeviceManagement = new DeviceManagement();
        /// <summary>
        /// Fixed widths of the ASCII fields in the reports: each weight, capacity or increment
        /// field is 9 bytes and the unit field is 5.
        /// </summary>
        private readonly int weightStringLength,
                             unitStringLength;

        /// <summary>
        /// Report IDs written into byte 0 of each report buffer before a read or write; the
        /// control, weight, status and weight-limits IDs are the ones used in this class.
        /// </summary>
        private readonly byte scaleAttributeReport,
                              scaleControlReport,
                              scaleWeightLimitsReport,
                              scaleStatisticsReport,
                              scaleInfoReport,
                              scaleUsbInfoReport;
        private string myDevicePathName;
        private IntPtr deviceNotificationHandle;
        /// <summary>
        /// HID helper whose Capabilities, filled by Open, size the report buffers through
        /// InputReportByteLength or FeatureReportByteLength.
        /// </summary>
        private Hid MyHid = new Hid();
        private readonly byte scaleWeightReport,
                              scaleStatusReport;

        /// <summary>
        /// Message of the last caught exception or of a refused read-only property write.
        /// </summary>
        private string lastError;
        
        /// <summary>
        /// Backing for driverOpen; true only after Open finds and opens a matching device, and
        /// cleared by Close.
        /// </summary>
        private bool myDriverOpen;
        /// <summary>
        /// myResultCode holds the outcome of the most recent call or property access and is what
        /// ResultCode returns; myOpenResult keeps the result of the last OpenService for
        /// GetOpenResult.
        /// </summary>
        private int myResultCode,
                    myResultCodeExtended,
                    myOpenResult;

        /// <summary>
        /// Stored by OpenService from its lpDispatch argument.
        /// </summary>
        private object controlObject;   //UPOS object that receives events

        /// <summary>
        /// Parsed results of the latest weight, limits and status reports, kept between calls until
        /// the next read; a parse that throws partway leaves the fields it already wrote updated.
        /// </summary>
        private Weight myWeight;
        private Capacity myCapacity;
        private Increment myIncrement;
        private Status myStatus;

        private ArrayList MyHidDeviceNames = new ArrayList();

        //Other booleans
        bool allowZeroWt;

    /* Properties */
        bool driverOpen {
            // Thin wrappers over the my* backing fields declared below; the access checks in this
            // class read these.
            get { return myDriverOpen; }
            set { myDriverOpen = value; }
        }
        bool deviceClaimed {
            get { return myDeviceClaimed; }
            set { myDeviceClaimed = value; }
        }
        string deviceName {
            get { return myDeviceName; }
            set { myDeviceName = value; }
        }
        string deviceClass {
            get { return myDeviceClass; }
            set { myDeviceClass = value; }
        }
        bool deviceEnabled {
            get { return myDeviceEnabled; }
            set { myDeviceEnabled = value; }
        }
        bool myDeviceClaimed;
        string myDeviceName;
        string myDeviceClass;
        bool myDeviceEnabled;

    /*Constructor */
        public ScaleSO() {
            // The vendor/product pairs checked by Open; either the first two or the last two must
            // match the device attributes.
            myProductID = 0x02;
            myVendorID = 0xB02;
            myProductOldID = 0x6A73;
            myVendorOldID = 0x1446;

            // Field widths used by ParseWeightReport and ParseScaleLimitsReport to step through
            // the report bytes.
            weightStringLength = 9;
            unitStringLength = 5;
            myDriverOpen = false;
            deviceClaimed = false;
            // Until OpenService runs, GetOpenResult reports OPOS_E_CLOSED.
            myOpenResult = OPOS_E_CLOSED;
            myResultCodeExtended = OPOS_E_SUCCESS;
            deviceName = "Contoso Weighing Scale";
            // A zero weight counts as an error in ReadWeight until DirectIO turns this on.
            allowZeroWt = false;

            // In HID, byte 0 of a report buffer carries the report ID, so each buffer starts with
            // one of these values.
            scaleAttributeReport = 1;
            scaleControlReport = 2;
            scaleWeightReport = 3;
            scaleStatusReport = 4;
            scaleWeightLimitsReport = 5;
            scaleStatisticsReport = 6;
            scaleInfoReport = 7;
            scaleUsbInfoReport = 8;
        }

        /// <summary>
        /// Fetches the status report by control transfer and parses it into myStatus, returning
        /// false if the transfer or the parse fails. Only an exception sets myResultCode here; on a
        /// plain false the caller chooses the code.
        /// </summary>
        private bool ReadStatus(int timeout) {
            try {
                // Sized from the input report length that Open stores after finding the device.
                Byte[] InputReportBuffer = new Byte[MyHid.Capabilities.InputReportByteLength];
                InputReportBuffer[0] = scaleStatusReport;

                if (MyHid.GetInputReportViaControlTransfer(hidHandle, ref InputReportBuffer)) {
                    if (ParseStatusReport(InputReportBuffer))
                        return true;
                }
                return false;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                myResultCode = OPOS_E_FAILURE;
                return false;
            }
        }

        /// <summary>
        /// Decodes the status report. Byte 1 is an ASCII digit turned into a number by subtracting
        /// 48; bytes 2 to 6 are flags that count as set when they are anything but ASCII '0'
        /// (0x30); bytes 7 and 8 are copied as raw byte values without that subtraction. For
        /// example, bytes 1 to 6 of '0','1','1','0','0','0' give scaleStatus 0, zero true, motion
        /// true and the other flags false.
        /// </summary>
        private bool ParseStatusReport(Byte[] inStatusReportBuffer) {
            try {
                int offset = 1;

                // A byte below '0' makes the difference negative, Convert.ToByte throws an
                // OverflowException, and the method returns false before any field is updated.
                myStatus.scaleStatus = Convert.ToByte(inStatusReportBuffer[offset++] - 48);

                myStatus.zero = inStatusReportBuffer[offset++] != 0x30;
                myStatus.motion = inStatusReportBuffer[offset++] != 0x30;
                myStatus.underCapacity = inStatusReportBuffer[offset++] != 0x30;
                myStatus.overCapacity = inStatusReportBuffer[offset++] != 0x30;
                myStatus.tare = inStatusReportBuffer[offset++] != 0x30;

                myStatus.activeScale = Convert.ToInt32(inStatusReportBuffer[offset++]);
                myStatus.rangeBand = Convert.ToInt32(inStatusReportBuffer[offset]);

                return true;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns a decimal weight string into thousandths, truncating toward zero. For example,
        /// "1.2345" becomes 1234.5 and returns 1234. The scale sends a period as the decimal
        /// point, so the string is parsed with the invariant culture's number format.
        /// </summary>
        private int FormattedWeight(string wtString) {
            Double rawWeight = Convert.ToDouble(wtString, System.Globalization.CultureInfo.InvariantCulture) * 1000;
            return (int)rawWeight;
        }

        /// <summary>
        /// Reads the current weight, in thousandths of the reported unit, into pWeightData and
        /// returns a result code. It needs the service open, claimed and enabled, checked in that
        /// order. It reads status before weight because the status report's flags, not the weight
        /// report's own flags, decide the result.
        /// </summary>
        public int ReadWeight(ref int pWeightData, int Timeout) {
            try {
                // Cleared first so every path that does not reach a successful parse, including
                // the closed, unclaimed and disabled ones, hands back 0.
                pWeightData = 0;

                if (driverOpen)
                    if (deviceClaimed)
                        if (deviceEnabled) {
                            if (ReadStatus(Timeout)) {
                                Byte[] InputReportBuffer = new Byte[MyHid.Capabilities.InputReportByteLength];
                                InputReportBuffer[0] = scaleWeightReport;

                                // A weight report is requested only after the status read
                                // succeeds; a failure at either step gives OPOS_E_FAILURE with
                                // pWeightData left at 0.
                                if (MyHid.GetInputReportViaControlTransfer(hidHandle, ref InputReportBuffer)) {
                                    if (ParseWeightReport(InputReportBuffer)) {
                                        // Treated as extended until every status check passes; the
                                        // final else branch below is the only way to
                                        // OPOS_E_SUCCESS.
                                        myResultCode = OPOS_E_EXTENDED;

                                        // Set before the status checks, so the caller receives the
                                        // gross weight even when the result is an extended error
                                        // such as NOTSTABLE; if the conversion throws, the catch
                                        // block resets it to 0.
                                        pWeightData = FormattedWeight(myWeight.grossWeight);

                                        // Checks run in priority order and the first match wins: a
                                        // nonzero scale status, then over capacity, under
                                        // capacity, motion, and finally zero weight unless
                                        // DirectIO allowed it. For example, a status with both
                                        // motion and zero set yields WT_ESCAL_NOTSTABLE.
                                        if (myStatus.scaleStatus != 0)
                                            myResultCodeExtended = WT_ESCAL_OTHERERROR;
                                        else if (myStatus.overCapacity == true)
                                            myResultCodeExtended = WT_ESCAL_OVERWEIGHT;
                                        else if (myStatus.underCapacity == true)
                                            myResultCodeExtended = WT_ESCAL_BELOWZERO;
                                        else if (myStatus.motion == true)
                                            myResultCodeExtended = WT_ESCAL_NOTSTABLE;
                                        else if (myStatus.zero == true && allowZeroWt == false)
                                            myResultCodeExtended = WT_ESCAL_WEIGHTISZERO;
                                        else {
                                            myResultCode = OPOS_E_SUCCESS;
                                            myResultCodeExtended = WT_NOERROR;
                                        }
                                    }
                                    else myResultCode = OPOS_E_FAILURE;
                                }
                                else myResultCode = OPOS_E_FAILURE;
                            }
                            else myResultCode = OPOS_E_FAILURE;
                        }
                        else myResultCode = OPOS_E_DISABLED;
                    else myResultCode = OPOS_E_NOTCLAIMED;
                else myResultCode = OPOS_E_CLOSED;

                return myResultCode;
            }
            catch (Exception ex) {
                // Any exception, including one from FormattedWeight, resets the weight so that no
                // partial value is returned with OPOS_E_FAILURE.
                lastError = ex.Message;
                myResultCode = OPOS_E_FAILURE;
                pWeightData = 0;
                return myResultCode;
            }
        }

        /// <summary>
        /// Slices the weight report by fixed offsets after the report ID: gross weight in bytes
        /// 1-9, tare 10-18, net 19-27, tare-active digit 28, scale ID digit 29, unit text 30-34,
        /// then the motion, zero, under and over flags in bytes 35-38 and a band digit at 39. A
        /// buffer shorter than 40 bytes makes Array.Copy or the indexing throw, and the method
        /// returns false.
        /// </summary>
        private bool ParseWeightReport(Byte[] inWeightReportBuffer) {
            try {
                int offset = 1;
                // One byte longer than the field, so the decoded string is the nine copied
                // characters followed by a NUL character; WeightUnit trims that NUL off the unit
                // field.
                byte[] weightString = new byte[weightStringLength + 1];

                Array.Copy(inWeightReportBuffer, offset, weightString, 0, weightStringLength);
                myWeight.grossWeight = Encoding.ASCII.GetString(weightString);
                offset += weightStringLength;

                weightString = new byte[weightStringLength + 1];
                Array.Copy(inWeightReportBuffer, offset, weightString, 0, weightStringLength);
                myWeight.tareWeight = Encoding.ASCII.GetString(weightString);
                offset += weightStringLength;

                weightString = new byte[weightStringLength + 1];
                Array.Copy(inWeightReportBuffer, offset, weightString, 0, weightStringLength);
                myWeight.netWeight = Encoding.ASCII.GetString(weightString);
                offset += weightStringLength;

                // Single ASCII digits become numbers by subtracting 48, so '1' gives 1; a
                // non-digit byte such as a space gives -16 rather than an error.
                myWeight.tareActive = Convert.ToInt32(inWeightReportBuffer[offset++] - 48);
                myWeight.scaleID = Convert.ToInt32(inWeightReportBuffer[offset++] - 48);

                byte[] unitString = new byte[unitStringLength + 1];
                Array.Copy(inWeightReportBuffer, offset, unitString, 0, unitStringLength);
                myWeight.units = Encoding.ASCII.GetString(unitString);
                offset += unitStringLength;
                // These flags parallel the status report's flags, but ReadWeight decides its
                // result from myStatus, not from these.
                myWeight.wtMotion = inWeightReportBuffer[offset++] != 0x30;
                myWeight.wtZero = inWeightReportBuffer[offset++] != 0x30;
                myWeight.wtUnder = inWeightReportBuffer[offset++] != 0x30;
                myWeight.wtOver = inWeightReportBuffer[offset++] != 0x30;
                myWeight.wtBand = Convert.ToInt32(inWeightReportBuffer[offset++] - 48);

                return true;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                return false;
            }
        }
    /*UPOS Methods */
        public int ZeroScale() {
            // Zeroes the scale by sending a feature report with the control report ID, after the
            // same open, claimed and enabled checks as ReadWeight; a failed send is reported as
            // OPOS_E_TIMEOUT rather than OPOS_E_FAILURE.
            try {
                if (driverOpen)
                    if (deviceClaimed)
                        if (deviceEnabled) {
                            // Sized from the feature report length, so every byte after index 2
                            // stays zero.
                            Byte[] Buffer = new Byte[MyHid.Capabilities.FeatureReportByteLength];
                            Buffer[0] = scaleControlReport;
                            Buffer[1] = 0;
                            Buffer[2] = 0x5A;
                            if (MyHid.SendFeatureReport(hidHandle, Buffer))
                                myResultCode = OPOS_E_SUCCESS;
                            else
                                myResultCode = OPOS_E_TIMEOUT;
                        }
                        else myResultCode = OPOS_E_DISABLED;
                    else myResultCode = OPOS_E_NOTCLAIMED;
                else myResultCode = OPOS_E_CLOSED;

                return myResultCode;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                myResultCode = OPOS_E_FAILURE;
                return myResultCode;
            }
        }

        /// <summary>
        /// The OPOS entry point for closing; it always reports OPOS_E_SUCCESS, even when nothing
        /// was open.
        /// </summary>
        public int CloseService() {
            return Close();
        }

        /// <summary>
        /// Closes the handle only when one exists and is valid, then clears the detected, open,
        /// claimed and enabled flags, so state checks fail with OPOS_E_CLOSED until the next
        /// successful Open. Open calls this first, so reopening releases any earlier handle.
        /// </summary>
        private int Close() {
            if (hidHandle != null)
                if (!hidHandle.IsInvalid)
                    hidHandle.Close();

            myDeviceDetected = false;
            driverOpen = false;
            deviceClaimed = false;
            deviceEnabled = false;

            return OPOS_E_SUCCESS;
        }

        /// <summary>
        /// Stores the dispatch object, opens the device by scanning HID interfaces, and records the
        /// outcome both as the current result and as the open result that GetOpenResult returns
        /// later.
        /// </summary>
        public int OpenService(string lpclDevClass, string lpclDevName, object lpDispatch) {
            controlObject = lpDispatch;

            myOpenResult = Open(lpclDevName);
            myResultCode = myOpenResult;
            return myResultCode;
        }

        /// <summary>
        /// Finds the scale among the present HID interfaces. It gets the HID class GUID, asks the
        /// device-management helper for interface paths, and opens each path in turn, keeping the
        /// first handle whose attributes match an accepted vendor/product pair; each non-matching
        /// handle is closed before moving on. On success it reads the device capabilities, which
        /// size the later report buffers, and marks the driver open.
        /// </summary>
        private int Open(string DeviceName) {
            try {
                bool openResult = false;
                // Room for up to 128 paths; the loop below stops at the first match or after all
                // 128 entries.
                string[] devicePathName = new string[128];
                Guid hidGuid = Guid.Empty;
                int index = 0;
                bool success = false;

                myDeviceDetected = false;
                // Resets state and releases any handle from an earlier Open before probing.
                Close();

            /*Open the associated HID device */
                Hid.HidD_GetHidGuid(ref hidGuid);

                openResult = MyDeviceManagement.FindDeviceFromGuid(hidGuid, ref devicePathName);
                if (openResult) {
                    do {
                        // The share mode lets other handles to the same device read and write
                        // while this one is open.
                        hidHandle = FileIO.CreateFile(devicePathName[index], 0, FileIO.FILE_SHARE_WRITE | FileIO.FILE_SHARE_READ, IntPtr.Zero, FileIO.OPEN_EXISTING, 0, 0);
                        if (!hidHandle.IsInvalid) {
                            // HidD_GetAttributes expects the Size field to hold the structure size
                            // before the call.
                            MyHid.DeviceAttributes.Size = Marshal.SizeOf(MyHid.DeviceAttributes);
                            success = Hid.HidD_GetAttributes(hidHandle, ref MyHid.DeviceAttributes);
                            if (success) {
                                // Either ID pair from the constructor is accepted; any other
                                // device is closed and the loop moves to the next path.
                                if ((MyHid.DeviceAttributes.VendorID == myVendorID &&
                                     MyHid.DeviceAttributes.ProductID == myProductID) ||
                                     (MyHid.DeviceAttributes.VendorID == myVendorOldID &&
                                     MyHid.DeviceAttributes.ProductID == myProductOldID)) {
                                        myDeviceDetected = true;
                                    }
                                else {
                                    myDeviceDetected = false;
                                    hidHandle.Close();
                                }
                            }
                            else {
                                myDeviceDetected = false;
                                hidHandle.Close();
                            }
                        }
                        index++;
                    }
                    while ((myDeviceDetected == false) && (index < devicePathName.Length));
                }
                else {
                    // Getting no HID interface paths at all gives OPOS_E_OFFLINE, distinct from
                    // OPOS_E_CLOSED, which is returned when paths exist but none match.
                    driverOpen = false;
                    myResultCode = OPOS_E_OFFLINE;
                    return myResultCode;
                }

            /*Early detection of hardware absence */
                if (myDeviceDetected && (!hidHandle.IsInvalid)) {
                    // Capabilities are read here because ReadStatus, ReadWeight, ZeroScale and
                    // MaximumWeight size their buffers from them.
                    MyHid.Capabilities = MyHid.GetDeviceCapabilities(hidHandle);
                    // Both branches copy the fixed device name from the constructor into
                    // deviceClass.
                    deviceClass = deviceName;
                    driverOpen = true;
                    myResultCode = OPOS_E_SUCCESS;
                }
                else {
                    deviceClass = deviceName;
                    driverOpen = false;
                    myResultCode = OPOS_E_CLOSED;
                }
                return myResultCode;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                myResultCode = OPOS_E_FAILURE;
                return myResultCode;
            }
        }

        //Capacity and Resolution
        struct Capacity
        {
            /// <summary>
            /// Capacity strings from bytes 1-27 of the weight-limits report, each nine ASCII
            /// characters plus a trailing NUL; MaximumWeight converts and compares them.
            /// </summary>
            public string capacity1;
            public string capacity2;
            public string capacity3;
        }

        // The computer gets the resolution for each weight unit(1,2,or 3) through parsing this structure.
        struct Increment
        {
            /// <summary>
            /// Filled from bytes 28-54 of the weight-limits report in the same nine-character
            /// format.
            /// </summary>
            public string increment_1;
            public string increment_2;
            public string increment_3;
        }

        //Scale Status
        struct Status
        {
            /// <summary>
            /// Decoded status report; ReadWeight chooses its result code from these fields.
            /// </summary>
            public byte scaleStatus;
            public bool zero;
            public bool motion;
            public bool underCapacity;
            public bool overCapacity;
            public bool tare;
            public int activeScale;
            public int rangeBand;
        }

        /// <summary>
        /// Decoded weight report; weights and units are kept as the raw padded strings and are
        /// converted only when read through FormattedWeight or the unit properties.
        /// </summary>
        struct Weight
        {
            public string grossWeight;
            public string netWeight;
            public string tareWeight;
            public string units;
            public int scaleID;
            public int tareActive;
            public bool wtMotion;
            public bool wtZero;
            public bool wtUnder;
            public bool wtOver;
            public int wtBand;
        }

        /// <summary>
        /// Queries the device on each read: it fetches the weight-limits report, converts the three
        /// capacities to thousandths and returns the largest, or returns 0 with OPOS_E_FAILURE on
        /// any failure. It needs only an open service, not a claim or enable.
        /// </summary>
        private int MaximumWeight //UPOS property
        {
            get
            {
                try
                {
                    if (driverOpen)
                    {
                        Byte[] InputReportBuffer = new Byte[MyHid.Capabilities.InputReportByteLength];
                        InputReportBuffer[0] = scaleWeightLimitsReport;

                        if (MyHid.GetInputReportViaControlTransfer(hidHandle, ref InputReportBuffer))
                        {
                            if (ParseScaleLimitsReport(InputReportBuffer))
                            {
                                int capacity1, capacity2, capacity3;
                                if (myCapacity.capacity1 != "" && myCapacity.capacity2 != null && myCapacity.capacity3 != null)
                                {
                                    capacity1 = FormattedWeight(myCapacity.capacity1);
                                    capacity2 = FormattedWeight(myCapacity.capacity2);
                                    capacity3 = FormattedWeight(myCapacity.capacity3);

                                    // With capacities 15.000, 6.000 and 3.000 the values are
                                    // 15000, 6000 and 3000, and 15000 is returned; when capacity1
                                    // ties the maximum with another capacity, a later branch
                                    // returns the equal value instead.
                                    myResultCode = OPOS_E_SUCCESS;

                                    //Compare approved capacities and return the largest available.
                                    if (capacity1 > capacity2 && capacity1 > capacity3)
                                        return capacity1;
                                    else if (capacity2 > capacity3)
                                        return capacity2;
                                    else return capacity3;
                                }
                                else
                                {
                                    myResultCode = OPOS_E_FAILURE;
                                    return 0;
                                }
                            }
                            else
                            {
                                myResultCode = OPOS_E_FAILURE;
                                return 0;
                            }
                        }
                        else
                        {
                            myResultCode = OPOS_E_FAILURE;
                            return 0;
                        }
                    }
                    else
                    {
                        myResultCode = OPOS_E_CLOSED;
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    myResultCode = OPOS_E_FAILURE;
                    return 0;
                }
            }
        }
        /// <summary>
        /// Reads six consecutive nine-byte fields after the report ID, covering bytes 1-54: three
        /// capacities into myCapacity, then three increments into myIncrement. If the buffer is
        /// shorter, Array.Copy throws and the method returns false, and the fields copied before
        /// the failure keep their new values.
        /// </summary>
        private bool ParseScaleLimitsReport(Byte[] inLimitsReportBuffer)
        {
            try
            {
                int offset = 1;
                Byte[] capacityString = new Byte[weightStringLength + 1];

                Array.Copy(inLimitsReportBuffer, offset, capacityString, 0, weightStringLength);
                myCapacity.capacity1 = Encoding.ASCII.GetString(capacityString);
                offset += weightStringLength;

                capacityString = new Byte[weightStringLength + 1];
                Array.Copy(inLimitsReportBuffer, offset, capacityString, 0, weightStringLength);
                myCapacity.capacity2 = Encoding.ASCII.GetString(capacityString);
                offset += weightStringLength;

                capacityString = new Byte[weightStringLength + 1];
                Array.Copy(inLimitsReportBuffer, offset, capacityString, 0, weightStringLength);
                myCapacity.capacity3 = Encoding.ASCII.GetString(capacityString);
                offset += weightStringLength;

                capacityString = new Byte[weightStringLength + 1];
                Array.Copy(inLimitsReportBuffer, offset, capacityString, 0, weightStringLength);
                myIncrement.increment_1 = Encoding.ASCII.GetString(capacityString);
                offset += weightStringLength;

                capacityString = new Byte[weightStringLength + 1];
                Array.Copy(inLimitsReportBuffer, offset, capacityString, 0, weightStringLength);
                myIncrement.increment_2 = Encoding.ASCII.GetString(capacityString);
                offset += weightStringLength;

                capacityString = new Byte[weightStringLength + 1];
                Array.Copy(inLimitsReportBuffer, offset, capacityString, 0, weightStringLength);
                myIncrement.increment_3 = Encoding.ASCII.GetString(capacityString);
                offset += weightStringLength;

                return true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                return false;
            }
        }

        //Gets the weight chunk within a structure
        private int ScaleLiveWeight
        {
            // Returns the gross weight from the most recent weight report without reading the
            // device, so it is only as current as the last ReadWeight; only an open service is
            // required.
            get
            {
                try
                {
                    if (driverOpen)
                    {
                        myResultCode = OPOS_E_SUCCESS;
                        return FormattedWeight(myWeight.grossWeight);
                    }
                    else
                    {
                        myResultCode = OPOS_E_CLOSED;
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    myResultCode = OPOS_E_FAILURE;
                    return 0;
                }
            }
        }

        /// <summary>
        /// Compares units exactly, once the padding of the five-character field and its NUL are
        /// trimmed. Anything else returns POUND with OPOS_E_FAILURE.
        /// </summary>
        public int WeightUnit             //UPOS Property
        //Returns the weight unit from within a specific structure
        {
            // Reports the unit of the last parsed weight report without reading the device. Before
            // any weight report has been parsed, units is null, TrimEnd throws, and the catch
            // returns POUND with OPOS_E_FAILURE.
            get
            {
                try
                {
                    if (driverOpen)
                    {
                        // Set before the matching, so only the unrecognized-unit branch and the
                        // catch overwrite it.
                        myResultCode = OPOS_E_SUCCESS;
                        string units = myWeight.units.TrimEnd(' ', '\0');

                        if (units == "kg")
                            return SCAL_WU_KILOGRAM;
                        else if (units == "lb")
                            return SCAL_WU_POUND;
                        else if (units == "g")
                            return SCAL_WU_GRAM;
                        else if (units == "oz")
                            return SCAL_WU_OUNCE;
                        else
                        {
                            myResultCode = OPOS_E_FAILURE;
                            return SCAL_WU_POUND;
                        }
                    }
                    else
                    {
                        myResultCode = OPOS_E_CLOSED;
                        return SCAL_WU_POUND;
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    myResultCode = OPOS_E_FAILURE;
                    return SCAL_WU_POUND;
                }
            }
        }

        /// <summary>
        /// Matches substrings of the raw unit field. The order matters: "kg" also contains "g", so
        /// kilograms must be tested before grams. A field such as "lb" padded with spaces and its
        /// NUL still matches without trimming. An unrecognized or missing unit yields SCAL_WU_POUND
        /// with OPOS_E_FAILURE. GetPropertyNumber uses this getter for index 9002.
        /// </summary>
        public int WeightUnits   //UPOS Property
        {
            get
            {
                try
                {
                    if (driverOpen)
                    {
                        myResultCode = OPOS_E_SUCCESS;

                        if (myWeight.units.Contains("kg"))
                            return SCAL_WU_KILOGRAM;
                        else if (myWeight.units.Contains("lb"))
                            return SCAL_WU_POUND;
                        else if (myWeight.units.Contains("g"))
                            return SCAL_WU_GRAM;
                        else if (myWeight.units.Contains("oz"))
                            return SCAL_WU_OUNCE;
                        else
                        {
                            myResultCode = OPOS_E_FAILURE;
                            return SCAL_WU_POUND;
                        }
                    }
                    else
                    {
                        myResultCode = OPOS_E_CLOSED;
                        return SCAL_WU_POUND;
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    myResultCode = OPOS_E_FAILURE;
                    return SCAL_WU_POUND;
                }
            }
        }

        /// <summary>
        /// Asynchronous mode is not offered: a read returns false with OPOS_E_ILLEGAL when open,
        /// and any write is refused with OPOS_E_ILLEGAL.
        /// </summary>
        private bool AsyncMode                //UPOS property
        {
            get
            {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;

                return false;
            }
            set
            {
                myResultCode = OPOS_E_ILLEGAL;
            }
        }

    /*Additional Methods (Device Specific) */
        public int CheckHealth(int Level) {
            // Health checks are not offered; after the usual open, claimed and enabled checks, an
            // enabled device gets OPOS_E_ILLEGAL.
            if (driverOpen)
                if (deviceClaimed)
                    if(deviceEnabled)       
                        myResultCode = OPOS_E_ILLEGAL;
                    else myResultCode = OPOS_E_DISABLED;
                else myResultCode = OPOS_E_NOTCLAIMED;
            else myResultCode = OPOS_E_CLOSED;
            return myResultCode;
        }

        /// <summary>
        /// Claiming only requires the service to be open; no device I/O happens, and claiming a
        /// second time succeeds again.
        /// </summary>
        public int ClaimDevice(int Timeout) {
            try {
                if (driverOpen) {
                    deviceClaimed = true;
                    myResultCode = OPOS_E_SUCCESS;
                }
                else {
                    myResultCode = OPOS_E_CLOSED;
                }
                return myResultCode;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                myResultCode = OPOS_E_FAILURE;
                return myResultCode;
            }
        }

        /// <summary>
        /// Unlike most getters here, it reports success whether or not the service is open.
        /// </summary>
        bool Claimed {
            get {
                myResultCode = OPOS_E_SUCCESS;
                return deviceClaimed;
            }
        }

        /// <summary>
        /// There is no buffered input to clear, so a claimed device gets OPOS_E_ILLEGAL.
        /// </summary>
        public int ClearInput() {
            if(driverOpen)
                if(deviceClaimed)
                    myResultCode = OPOS_E_ILLEGAL;
                else myResultCode = OPOS_E_NOTCLAIMED;
            else myResultCode = OPOS_E_CLOSED;
            return myResultCode;
        }

        /// <summary>
        /// Reports success for any argument, and no state changes.
        /// </summary>
        public int COFreezeEvents(int bFreeze) {
            myResultCode = OPOS_E_SUCCESS;
            return myResultCode;
        }

        /// <summary>
        /// The two handled commands decide whether ReadWeight accepts a zero weight as valid; pData
        /// and pString are neither read nor changed. The setting persists until changed again, and
        /// neither Close nor Open resets it.
        /// </summary>
        public int DirectIO(int Command, ref int pData, ref string pString) {
            if (driverOpen)
            {
                switch (Command)
                {
                    case WT_MfgCmd_0Wt_Valid:
                        {
                            allowZeroWt = true;
                            myResultCode = OPOS_E_SUCCESS;
                            break;
                        }
                    case WT_MfgCmd_0Wt_NotValid:
                        {
                            allowZeroWt = false;
                            myResultCode = OPOS_E_SUCCESS;
                            break;
                        }
                    default:
                        {
                            myResultCode = OPOS_E_NOHARDWARE;
                            break;
                        }
                }
            }
            else
            {
                myResultCode = OPOS_E_CLOSED;
            }
            return myResultCode;
        }

        public int DisplayText(string Data) {
            if (driverOpen)
                if (deviceClaimed)
                    if(deviceEnabled)
                        myResultCode = OPOS_E_NOHARDWARE;
                    else myResultCode = OPOS_E_DISABLED;
                else myResultCode = OPOS_E_NOTCLAIMED;
            else myResultCode = OPOS_E_CLOSED;
            
            myResultCode = OPOS_E_ILLEGAL;
            return myResultCode;
        }

        /// <summary>
        /// Returns the result of the last OpenService, or OPOS_E_CLOSED before any, without
        /// touching myResultCode.
        /// </summary>
        public int GetOpenResult() {
            return myOpenResult;
        }

        /// <summary>
        /// Maps a number property index to its getter. Each getter also sets myResultCode, so
        /// reading a property through here changes ResultCode. Booleans become 0 or 1. An unknown
        /// index returns 0 and leaves myResultCode as it was, and reading ResultCode itself returns
        /// the code left by the previous call.
        /// </summary>
        public int GetPropertyNumber(int PropIndex) {
            int ReturnValue = 0;
            switch (PropIndex) {
                case PIDX_Claimed:
                    ReturnValue = Convert.ToInt32(deviceClaimed);
                    break;

                case PIDX_DataEventEnabled:
                    ReturnValue = Convert.ToInt32(DataEventEnabled);
                    break;
                case PIDX_DeviceEnabled:
                    ReturnValue = Convert.ToInt32(DeviceEnabled);

                    break;
                case PIDX_FreezeEvents:
                    ReturnValue = Convert.ToInt32(FreezeEvents);
                    break;

                // OutputID is fixed at 0 and, unlike most other cases, leaves myResultCode
                // untouched.
                case PIDX_OutputID:
                    ReturnValue = 0;
                    break;

                case PIDX_ResultCode:
                    ReturnValue = ResultCode;
                    break;
                case PIDX_ResultCodeExtended:
                    ReturnValue = ResultCodeExtended;
                    break;

                case PIDX_ServiceObjectVersion:
                    ReturnValue = ServiceObjectVersion;
                    break;

                case PIDX_State:
                    ReturnValue = State;
                    break;
                case PIDX_AutoDisable:
                    ReturnValue = Convert.ToInt32(AutoDisable);
                    break;
                case PIDX_BinaryConversion:
                    ReturnValue = BinaryConversion;
                    break;
                case PIDX_DataCount:
                    ReturnValue = DataCount;
                    break;
                case PIDX_PowerNotify:
                    ReturnValue = PowerNotify;
                    break;
                case PIDX_PowerState:
                    ReturnValue = PowerState;
                    break;

                case PIDX_CapPowerReporting:
                    ReturnValue = CapPowerReporting;
                    break;

                // This case reads the device through the weight-limits report.
                case PIDXScal_MaximumWeight:
                    ReturnValue = MaximumWeight;
                    break;
                case PIDXScal_WeightUnits:
                    ReturnValue = WeightUnits;
                    break;
                case PIDXScal_AsyncMode:
                    ReturnValue = Convert.ToInt32(AsyncMode);
                    break;
                case PIDXScal_MaxDisplayTextChars:
                    ReturnValue = MaxDisplayTextChars;
                    break;
                case PIDXScal_TareWeight:
                    ReturnValue = TareWeight;
                    break;
                case PIDXScal_CapDisplay:
                    ReturnValue = Convert.ToInt32(CapDisplay);
                    break;

                case PIDXScal_CapDisplayText:
                    ReturnValue = Convert.ToInt32(CapDisplayText);
                    break;
                case PIDXScal_CapPriceCalculating:
                    ReturnValue = Convert.ToInt32(CapPriceCalculating);
                    break;
                case PIDXScal_CapTareWeight:
                    ReturnValue = Convert.ToInt32(CapTareWeight);
                    break;
                case PIDXScal_CapZeroScale:
                    ReturnValue = Convert.ToInt32(CapZeroScale);
                    break;
                default:
                    break;
            }
            return ReturnValue;
        }

        /// <summary>
        /// Maps a string property index to its getter, which also sets myResultCode; an unknown
        /// index returns an empty string.
        /// </summary>
        public string GetPropertyString(int PropIndex) {
            string ReturnValue = "";
            switch (PropIndex) {
                case PIDX_CheckHealthText:
                    ReturnValue = CheckHealthText;
                    break;
                case PIDX_DeviceDescription:
                    ReturnValue = DeviceDescription;
                    break;
                case PIDX_DeviceName:
                    ReturnValue = DeviceName;
                    break;
                case PIDX_ServiceObjectDescription:
                    ReturnValue = ServiceObjectDescription;
                    break;
                default:
                    break;
            }
            return ReturnValue;
        }

        /// <summary>
        /// Records a message for lastError and sets myResultCode to OPOS_E_ILLEGAL.
        /// </summary>
        void ReadOnlySetPropertyNumberError(int PropertyIndex) {
            lastError = "Attempt to set read only property number " + PropertyIndex.ToString();
            myResultCode = OPOS_E_ILLEGAL;
        }

        /// <summary>
        /// Routes writes to number properties: read-only indexes record an error and
        /// OPOS_E_ILLEGAL, writable ones go to their setters, and unknown indexes change nothing.
        /// For boolean properties, a nonzero Number converts to true.
        /// </summary>
        public void SetPropertyNumber(int PropIndex, int Number) {
            switch (PropIndex) {
                case PIDX_Claimed:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_DataEventEnabled:
                    DataEventEnabled = Convert.ToBoolean(Number);
                    break;
                // The only write here that changes state: it enables or disables I/O, and it needs
                // the service open and claimed.
                case PIDX_DeviceEnabled:
                    DeviceEnabled = Convert.ToBoolean(Number);
                    break;
                case PIDX_FreezeEvents:
                    FreezeEvents = Convert.ToBoolean(Number);
                    break;
                case PIDX_OutputID:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_ResultCode:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_ResultCodeExtended:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_ServiceObjectVersion:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_State:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_AutoDisable:
                    AutoDisable = Convert.ToBoolean(Number);
                    break;
                case PIDX_BinaryConversion:
                    BinaryConversion = Number;
                    break;
                case PIDX_DataCount:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_PowerNotify:
                    PowerNotify = Number;
                    break;
                case PIDX_PowerState:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDX_CapPowerReporting:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_MaximumWeight:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_WeightUnit:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_AsyncMode:
                    AsyncMode = Convert.ToBoolean(Number);
                    break;
                case PIDXScal_MaxDisplayTextChars:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_TareWeight:
                    TareWeight = Number;
                    break;
                case PIDXScal_CapDisplay:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_CapDisplayText:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_CapPriceCalculating:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_CapTareWeight:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                case PIDXScal_CapZeroScale:
                    ReadOnlySetPropertyNumberError(PropIndex);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// String counterpart of ReadOnlySetPropertyNumberError; every known string index is
        /// read-only.
        /// </summary>
        void ReadOnlySetPropertyStringError(int PropertyIndex) {
            lastError = "Attempt to set read only property string " + PropertyIndex.ToString();
            myResultCode = OPOS_E_ILLEGAL;
        }

        /// <summary>
        /// All four string properties are read-only, so known indexes only record an error and
        /// unknown ones do nothing.
        /// </summary>
        public void SetPropertyString(int PropIndex, string Str_Val) {
            switch (PropIndex) {
                case PIDX_CheckHealthText:
                    ReadOnlySetPropertyStringError(PropIndex);
                    break;
                case PIDX_DeviceDescription:
                    ReadOnlySetPropertyStringError(PropIndex);
                    break;
                case PIDX_DeviceName:
                    ReadOnlySetPropertyStringError(PropIndex);
                    break;
                case PIDX_ServiceObjectDescription:
                    ReadOnlySetPropertyStringError(PropIndex);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Price calculation is not offered: the price is discarded, and the two getters below
        /// return zero without touching myResultCode.
        /// </summary>
        public void SetUnitPrice(decimal currencyPrice) {
        }

        public decimal GetSalesPrice() {
            return 0.0m;
        }

        public decimal GetUnitPrice() {
            return 0.0m;
        }

        /// <summary>
        /// Releasing needs an open service and an existing claim. It does not disable the device,
        /// so deviceEnabled keeps its value for the next claim.
        /// </summary>
        public int ReleaseDevice() {
            try {
                if (driverOpen) {
                    if (deviceClaimed) {
                        deviceClaimed = false;
                        myResultCode = OPOS_E_SUCCESS;
                    }
                    else myResultCode = OPOS_E_NOTCLAIMED;
                }
                else myResultCode = OPOS_E_CLOSED;
                return myResultCode;
            }
            catch (Exception ex) {
                lastError = ex.Message;
                myResultCode = OPOS_E_FAILURE;
                return myResultCode;
            }
        }

        /// <summary>
        /// The price properties report OPOS_E_ILLEGAL when open and always yield zero.
        /// </summary>
        public decimal SalesPrice {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;
                return 0m;
            }
        }

        public decimal UnitPrice {
            get {
                if (driverOpen) myResultCode = OPOS_E_ILLEGAL;
                else myResultCode = OPOS_E_CLOSED;
                return 0m;
            }
            set {
                if (driverOpen) myResultCode = OPOS_E_ILLEGAL;
                else myResultCode = OPOS_E_CLOSED;
            }
        }

        /// <summary>
        /// Data events are not raised: reads return false, and both reads and writes report
        /// OPOS_E_ILLEGAL when open.
        /// </summary>
        bool DataEventEnabled {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;

                return false;
            }
            set {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;
            }
        }

        /// <summary>
        /// Power notification is not offered; a written value is discarded.
        /// </summary>
        int PowerNotify {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;

                return 0;
            }
            set {
                if (driverOpen) myResultCode = OPOS_E_ILLEGAL;
                else myResultCode = OPOS_E_CLOSED;
            }
        }

        /// <summary>
        /// The scale reports no power state (CapPowerReporting is OPOS_PR_NONE), so it is unknown.
        /// </summary>
        int PowerState {
            get { return OPOS_PS_UNKNOWN; }
        }

        /// <summary>
        /// Returns the code left by the previous call without changing it.
        /// </summary>
        int ResultCode {
            get {
                return myResultCode;
            }
        }

        /// <summary>
        /// While closed it reports OPOS_E_CLOSED in place of the stored extended code; otherwise it
        /// returns the value from the last ReadWeight.
        /// </summary>
        int ResultCodeExtended {
            get {
                if (driverOpen) return myResultCodeExtended;
                else return OPOS_E_CLOSED;
            }
        }

        int ServiceObjectVersion
        {
            get {
                return 1006000;
            }
        }

        int State {
            get { return OPOS_S_IDLE; }   //IDLE is equivalent to driverOpen for this Service Object
        }

        /// <summary>
        /// Reading reports OPOS_E_FAILURE when open; writing always reports OPOS_E_ILLEGAL, and the
        /// value is never stored.
        /// </summary>
        private bool AutoDisable {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_FAILURE;
                else
                    myResultCode = OPOS_E_CLOSED;

                return false;
            }
            set {
                myResultCode = OPOS_E_ILLEGAL;
            }
        }

        /// <summary>
        /// Binary conversion is not offered; the getter returns 0 and the setter reports
        /// OPOS_E_FAILURE even while closed.
        /// </summary>
        int BinaryConversion {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_FAILURE;
                else
                    myResultCode = OPOS_E_CLOSED;

                return 0;
            }
            set {
                myResultCode = OPOS_E_FAILURE;
            }
        }

        /// <summary>
        /// Returns 0 because no data events are queued; when open it also gives OPOS_E_FAILURE.
        /// </summary>
        int DataCount {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_FAILURE;
                else
                    myResultCode = OPOS_E_CLOSED;

                return 0;
            }
        }

        /// <summary>
        /// A constant that leaves myResultCode untouched.
        /// </summary>
        int CapPowerReporting {
            get {
                return OPOS_PR_NONE;
            }
        }

        /// <summary>
        /// There is no text display, so the length is 0, with OPOS_E_NOHARDWARE when open.
        /// </summary>
        int MaxDisplayTextChars {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_NOHARDWARE;
                else
                    myResultCode = OPOS_E_CLOSED;

                return 0;
            }
        }

        /// <summary>
        /// The tare weight is neither taken from the tare field parsed into myWeight nor sent to
        /// the device; reads return 0 and writes are discarded.
        /// </summary>
        int TareWeight
        {
            get
            {
                if (driverOpen)
                    myResultCode = OPOS_E_FAILURE;
                else
                    myResultCode = OPOS_E_CLOSED;

                return 0;
            }
            set
            {
                if (driverOpen)
                    myResultCode = OPOS_E_FAILURE;
                else
                    myResultCode = OPOS_E_CLOSED;
            }
        }

/*Scale Specific Methods */
        bool CapDisplay {
            // These capability getters report false, with OPOS_E_FAILURE as the result code when
            // open; CapZeroScale below differs, returning true.
            get {
                if (driverOpen) {
                    myResultCode = OPOS_E_FAILURE;
                    return false;
                }
                else {
                    myResultCode = OPOS_E_CLOSED;
                    return false;
                }
            }
        }

        bool CapDisplayText {
            get {
                if (driverOpen) {
                    myResultCode = OPOS_E_FAILURE;
                    return false;
                }
                else {
                    myResultCode = OPOS_E_CLOSED;
                    return false;
                }
            }
        }

        bool CapPriceCalculating {
            get {
                if (driverOpen) {
                    myResultCode = OPOS_E_FAILURE;
                    return false;
                }
                else {
                    myResultCode = OPOS_E_CLOSED;
                    return false;
                }
            }
        }

        bool CapTareWeight {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_FAILURE;
                else myResultCode = OPOS_E_CLOSED;
                return false;
            }
        }

        /// <summary>
        /// Reports true even while closed, where only the result code differs; ZeroScale is the
        /// method this capability covers.
        /// </summary>
        bool CapZeroScale {
            get {
                if (driverOpen) myResultCode = OPOS_E_SUCCESS;
                else myResultCode = OPOS_E_CLOSED;
                return true;
            }
        }

        /// <summary>
        /// Returns the same fixed text whether open or not; only the result code differs.
        /// </summary>
        string CheckHealthText {
            get {
                if (driverOpen) myResultCode = OPOS_E_SUCCESS;
                else myResultCode = OPOS_E_CLOSED;
                return "nothing to say sorry";
            }
        }

        /// <summary>
        /// Returns the fixed description when open, and the literal text CLOSED with OPOS_E_CLOSED
        /// otherwise.
        /// </summary>
        string DeviceDescription {
            get {
                if (driverOpen)
                {
                    myResultCode = OPOS_E_SUCCESS;
                    return "Contoso Weighing scale with USB-HID";
                }
                else
                {
                    myResultCode = OPOS_E_CLOSED;
                    return "CLOSED";
                }
            }
        }

        /// <summary>
        /// Follows the same open and closed pattern as DeviceDescription.
        /// </summary>
        string ServiceObjectDescription {
            get {
                if (driverOpen)
                {
                    myResultCode = OPOS_E_SUCCESS;
                    return "ZP900 SO Driver - OPOS Scale Service Object, (c) 2015 Contoso Weighing";
                }
                else
                {
                    myResultCode = OPOS_E_CLOSED;
                    return "CLOSED";
                }
            }
        }

        /// <summary>
        /// The getter returns false unless the service is open and claimed. The setter changes
        /// deviceEnabled only in that state; otherwise it reports why and keeps the previous value.
        /// ReadWeight and ZeroScale do I/O only while this flag is true.
        /// </summary>
        bool DeviceEnabled {
            get {
                bool returnVal = false;
                if (driverOpen) {
                    if(deviceClaimed) {
                        myResultCode = OPOS_E_SUCCESS;
                        returnVal = deviceEnabled;
                    }
                    else myResultCode = OPOS_E_NOTCLAIMED;
                }
                else
                    myResultCode = OPOS_E_CLOSED;
                return returnVal;
            }
            set {
                if (driverOpen) {
                    if(deviceClaimed) {
                        myResultCode = OPOS_E_SUCCESS;
                        deviceEnabled = value;
                    }
                    else myResultCode = OPOS_E_NOTCLAIMED;
                }
                else
                    myResultCode = OPOS_E_CLOSED;
            }
        }

        /// <summary>
        /// Event freezing is not supported: reads return false, writes are discarded, and
        /// COFreezeEvents separately reports success.
        /// </summary>
        bool FreezeEvents {
            get {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;

                return false;
            }
            set {
                if (driverOpen)
                    myResultCode = OPOS_E_ILLEGAL;
                else
                    myResultCode = OPOS_E_CLOSED;
            }
        }

        /// <summary>
        /// Returns the name set in the constructor while open, and CLOSED otherwise.
        /// </summary>
        string DeviceName {
            get {
                if (driverOpen)
                {
                    myResultCode = OPOS_E_SUCCESS;
                    return deviceName;
                }
                else
                {
                    myResultCode = OPOS_E_CLOSED;
                    return "CLOSED";
                }
            }
        }
    }
}
