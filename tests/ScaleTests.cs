using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using ZP900_SO_Driver;

// Every test rewrites the one device folder that the stand-in reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZP900_SO_Driver.Tests {
    /// <summary>
    /// Drives ScaleSO through IOPOSScale as the control object does, on devices written as files
    /// for the HID stand-in: ./hid-devices, the stand-in's folder when HID_DEVICES is not set.
    /// </summary>
    public class ScaleTests : IDisposable {
        /// <summary>
        /// EXTENDED means the detail is in ResultCodeExtended.
        /// </summary>
        const int SUCCESS = 0, CLOSED = 101, NOTCLAIMED = 103, DISABLED = 105, ILLEGAL = 106,
                  NOHARDWARE = 107, OFFLINE = 108, FAILURE = 111, EXTENDED = 114;
        const int PIDX_Claimed = 1, PIDX_DeviceEnabled = 3, PIDX_ResultCode = 6, PIDX_ResultCodeExtended = 7,
                  PIDX_ServiceObjectVersion = 8, PIDX_State = 9, PIDX_PowerState = 14, PIDX_CapPowerReporting = 501,
                  PIDXScal_MaximumWeight = 9001, PIDXScal_WeightUnits = 9002, PIDXScal_AsyncMode = 9003,
                  PIDXScal_CapZeroScale = 9505;
        const int PIDX_CheckHealthText = 1000001, PIDX_DeviceDescription = 1000002, PIDX_DeviceName = 1000003,
                  PIDX_ServiceObjectDescription = 1000004;
        const int KILOGRAM = 2;

        /// <summary>
        /// Report 3 carries gross, tare and net weights, with 1.250 = 0.500 + 0.750, and the gross
        /// is read as 1250 thousandths. Then comes the unit, padded to five characters.
        /// </summary>
        const string Weight = "3   001.250  000.500  000.75001kg   00001";
        const string Status = "4 00000011";
        /// <summary>
        /// The first three fields are capacities. The largest one gives MaximumWeight, so 060.000
        /// becomes 60000.
        /// </summary>
        const string Limits = "5   015.000  030.000  060.000  000.005  000.010  000.020";
        static readonly string Folder = Path.GetFullPath("hid-devices");

        readonly IOPOSScale scale = new ScaleSO();

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it, so every test starts from a
        /// closed object. On a never-opened object the CLOSED answer is ignored.
        /// </summary>
        public void Dispose() {
            scale.CloseService();
        }

        /// <summary>
        /// A device file: IDs, 64-byte input and 3-byte feature reports, then its input reports.
        /// </summary>
        static string Device(string ids, params string[] reports) {
            // The trailing newline ends the last report line.
            return ids + " 64 3\n" + string.Join("\n", reports) + "\n";
        }

        static string Scale(string weight = Weight, string status = Status, string limits = Limits) {
            // Both IDs must match one accepted pair, here the newer one.
            return Device("1446 6A73", weight, status, limits);
        }

        /// <summary>
        /// The folder is wiped first so no device from an earlier test stays behind. With no
        /// arguments it is left empty.
        /// </summary>
        static void SetDevices(params string[] devices) {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            for (int i = 0; i < devices.Length; i++)
                File.WriteAllText(Path.Combine(Folder, "device" + i), devices[i]);
        }

        int ResultCode {
            get { return scale.GetPropertyNumber(PIDX_ResultCode); }
        }

        void Enable(string device) {
            SetDevices(device);
            Assert.Equal(SUCCESS, scale.OpenService("Scale", "ZP900", null));
            Assert.Equal(SUCCESS, scale.ClaimDevice(0));
            scale.SetPropertyNumber(PIDX_DeviceEnabled, 1);
        }

        int Read() {
            // Starting at -1 shows that ReadWeight writes the weight even when it fails; failures
            // write 0.
            int weight = -1;
            int result = scale.ReadWeight(ref weight, 0);
            Assert.Equal(ResultCode, result);
            return weight;
        }

        [Fact]
        public void OpenKeepsTheScaleAmongOtherDevicesAndCloseClearsTheState() {
            // The first device has other IDs and only report 1, so the open must skip it to find
            // the scale.
            SetDevices(Device("046D C31C", "1 00"), Device("0B02 0002", Weight, Status, Limits));

            Assert.Equal(SUCCESS, scale.OpenService("Scale", "ZP900", null));
            Assert.Equal(SUCCESS, scale.GetOpenResult());
            Assert.Equal(SUCCESS, scale.ClaimDevice(0));
            scale.SetPropertyNumber(PIDX_DeviceEnabled, 1);
            Assert.Equal(1250, Read());

            Assert.Equal(SUCCESS, scale.CloseService());
            Assert.Equal(0, scale.GetPropertyNumber(PIDX_Claimed));
            Assert.Equal(CLOSED, scale.ReadWeight(ref Unused.Int, 0));
            Assert.Equal(CLOSED, scale.ClaimDevice(0));
        }

        [Fact]
        public void OpenAcceptsTheOlderIdsAndSkipsHalfMatches() {
            // Each device here pairs one ID from the older pair with one from the newer pair.
            SetDevices(Device("0B02 6A73", Weight, Status), Device("1446 0002", Weight, Status), Scale());
            Assert.Equal(SUCCESS, scale.OpenService("Scale", "ZP900", null));

            SetDevices(Device("0B02 6A73", Weight, Status), Device("1446 0002", Weight, Status));
            // The reopen finds only half matches and leaves the object closed, even though the
            // earlier open succeeded.
            Assert.Equal(CLOSED, scale.OpenService("Scale", "ZP900", null));
            Assert.Equal(CLOSED, scale.GetOpenResult());
            Assert.Equal(CLOSED, scale.ClaimDevice(0));
        }

        [Fact]
        public void OpenIsOfflineWhenTheDeviceListCannotBeTaken() {
            // Deleting the emptied folder makes the listing itself fail. That gives OFFLINE, while
            // finding no match gives CLOSED.
            SetDevices();
            Directory.Delete(Folder);

            Assert.Equal(OFFLINE, scale.OpenService("Scale", "ZP900", null));
            Assert.Equal(OFFLINE, scale.GetOpenResult());
        }

        [Fact]
        public void ClaimEnableAndRelease() {
            SetDevices(Scale());
            scale.OpenService("Scale", "ZP900", null);

            Assert.Equal(SUCCESS, scale.ClaimDevice(0));
            Assert.Equal(1, scale.GetPropertyNumber(PIDX_Claimed));
            scale.SetPropertyNumber(PIDX_DeviceEnabled, 1);
            Assert.Equal(SUCCESS, ResultCode);
            Assert.Equal(1, scale.GetPropertyNumber(PIDX_DeviceEnabled));

            Assert.Equal(SUCCESS, scale.ReleaseDevice());
            Assert.Equal(0, scale.GetPropertyNumber(PIDX_Claimed));
            Assert.Equal(0, scale.GetPropertyNumber(PIDX_DeviceEnabled));
            // Reading DeviceEnabled while unclaimed gives 0 and sets NOTCLAIMED.
            Assert.Equal(NOTCLAIMED, ResultCode);
        }

        [Fact]
        public void GatesAnswerClosedNotClaimedAndDisabledInTurn() {
            SetDevices(Scale());
            int weight = 0;
            Assert.Equal(CLOSED, scale.ReadWeight(ref weight, 0));
            Assert.Equal(CLOSED, scale.ZeroScale());
            Assert.Equal(CLOSED, scale.ReleaseDevice());
            Assert.Equal(CLOSED, scale.CheckHealth(1));
            scale.SetPropertyNumber(PIDX_DeviceEnabled, 1);
            Assert.Equal(CLOSED, ResultCode);

            scale.OpenService("Scale", "ZP900", null);
            Assert.Equal(NOTCLAIMED, scale.ReadWeight(ref weight, 0));
            Assert.Equal(NOTCLAIMED, scale.ZeroScale());
            Assert.Equal(NOTCLAIMED, scale.ReleaseDevice());
            Assert.Equal(NOTCLAIMED, scale.CheckHealth(1));
            scale.SetPropertyNumber(PIDX_DeviceEnabled, 1);
            Assert.Equal(NOTCLAIMED, ResultCode);

            scale.ClaimDevice(0);
            Assert.Equal(DISABLED, scale.ReadWeight(ref weight, 0));
            Assert.Equal(DISABLED, scale.ZeroScale());
            Assert.Equal(DISABLED, scale.CheckHealth(1));
            Assert.Equal(0, weight);
        }

        [Fact]
        public void ReadWeightReturnsTheGrossWeight() {
            Enable(Scale());

            Assert.Equal(1250, Read());
            Assert.Equal(SUCCESS, ResultCode);
            Assert.Equal(0, scale.GetPropertyNumber(PIDX_ResultCodeExtended));

            // The stand-in reads the file on each call, as a scale reports a new weight.
            File.WriteAllText(Path.Combine(Folder, "device0"), Scale(weight: "3   002.005  000.000  002.00501kg   00001"));
            Assert.Equal(2005, Read());

            // The scale's period stays the decimal point where the machine's culture uses a comma.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // With '.' as the group separator, a parse in the current culture would no longer read
            // 002.005 as 2.005. The expected 2005 therefore holds only for an invariant parse.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try {
                Assert.Equal(2005, Read());
            }
            finally {
                // CurrentCulture is restored even on failure, so later tests parse in the
                // machine's culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        // Status: digit, then zero, motion, under, over and tare flags, active scale and band.
        [Theory]
        [InlineData("4 01000011", 2)]
        [InlineData("4 01100011", 1)]
        [InlineData("4 01110011", 3)]
        [InlineData("4 01111011", 201)]
        [InlineData("4 11111011", 99)]
        public void ReadWeightReportsTheStatusInItsPrecedence(string status, int extended) {
            Enable(Scale(status: status));

            Assert.Equal(1250, Read());
            Assert.Equal(EXTENDED, ResultCode);
            Assert.Equal(extended, scale.GetPropertyNumber(PIDX_ResultCodeExtended));
        }

        [Theory]
        [InlineData(Weight, "1 00")]
        [InlineData(Weight, "4  0000011")]
        [InlineData("1 00", Status)]
        [InlineData("3 not a weight report at all, just words", Status)]
        public void ReadWeightFailsWithoutAReportItCanParse(string weight, string status) {
            Enable(Device("1446 6A73", weight, status));

            Assert.Equal(0, Read());
            Assert.Equal(FAILURE, ResultCode);
        }

        [Fact]
        public void ZeroScaleSendsTheZeroCommand() {
            Enable(Scale());

            Assert.Equal("hid stand-in: feature report 02 00 5A", NativeStandardError.Capture(() => Assert.Equal(SUCCESS, scale.ZeroScale())).Trim());
        }

        [Fact]
        public void DirectIOAcceptsOrRefusesAZeroWeight() {
            // The weight is all zeros and the status sets the zero flag. Command 2 accepts such a
            // weight, command 3 refuses it, and any other command answers NOHARDWARE.
            Enable(Scale(weight: "3   000.000  000.000  000.00001kg   01001", status: "4 01000011"));

            Assert.Equal(SUCCESS, scale.DirectIO(2, ref Unused.Int, ref Unused.Text));
            Assert.Equal(0, Read());
            Assert.Equal(SUCCESS, ResultCode);

            Assert.Equal(SUCCESS, scale.DirectIO(3, ref Unused.Int, ref Unused.Text));
            Read();
            Assert.Equal(EXTENDED, ResultCode);
            Assert.Equal(2, scale.GetPropertyNumber(PIDX_ResultCodeExtended));

            Assert.Equal(NOHARDWARE, scale.DirectIO(4, ref Unused.Int, ref Unused.Text));
        }

        [Fact]
        public void AcceptingAZeroWeightStillReportsMotion() {
            // This status sets both zero and motion flags. With zero accepted, the motion code 1
            // from the precedence rows remains.
            Enable(Scale(status: "4 01100011"));
            scale.DirectIO(2, ref Unused.Int, ref Unused.Text);

            Read();
            Assert.Equal(1, scale.GetPropertyNumber(PIDX_ResultCodeExtended));
        }

        /// <summary>
        /// Zero fields are unused capacities. MaximumWeight is readable after open, without claim
        /// or enable.
        /// </summary>
        [Theory]
        [InlineData("5   015.000  030.000  060.000  000.005  000.010  000.020", 60000)]
        [InlineData("5   015.000  030.000  000.000  000.005  000.010  000.000", 30000)]
        [InlineData("5   030.000  000.000  000.000  000.010  000.000  000.000", 30000)]
        public void MaximumWeightIsTheLargestCapacity(string limits, int maximum) {
            SetDevices(Scale(limits: limits));
            scale.OpenService("Scale", "ZP900", null);

            Assert.Equal(maximum, scale.GetPropertyNumber(PIDXScal_MaximumWeight));
            Assert.Equal(SUCCESS, ResultCode);
        }

        [Fact]
        public void MaximumWeightFailsWhenClosedOrWithoutTheLimitsReport() {
            // This device has no limits report, so after open the read fails with FAILURE rather
            // than CLOSED.
            SetDevices(Device("1446 6A73", Weight, Status));
            Assert.Equal(0, scale.GetPropertyNumber(PIDXScal_MaximumWeight));
            Assert.Equal(CLOSED, ResultCode);

            scale.OpenService("Scale", "ZP900", null);
            Assert.Equal(0, scale.GetPropertyNumber(PIDXScal_MaximumWeight));
            Assert.Equal(FAILURE, ResultCode);
        }

        [Fact]
        public void WeightUnitComesFromTheLastWeightReport() {
            Enable(Scale());
            Read();

            Assert.Equal(KILOGRAM, scale.GetPropertyNumber(PIDXScal_WeightUnits));
            Assert.Equal(KILOGRAM, scale.WeightUnits);
            Assert.Equal(KILOGRAM, scale.WeightUnit);
            Assert.Equal(SUCCESS, ResultCode);
        }

        [Theory]
        [InlineData("g    ", 1)]
        [InlineData("oz   ", 3)]
        [InlineData("lb   ", 4)]
        public void WeightUnitsMapEachUnit(string units, int unit) {
            // Every unit is padded to five characters so the following field keeps its offset.
            Enable(Scale(weight: "3   001.250  000.500  000.75001" + units + "00001"));
            Read();

            Assert.Equal(unit, scale.WeightUnits);
            Assert.Equal(unit, scale.WeightUnit);
            Assert.Equal(SUCCESS, ResultCode);
        }

        [Fact]
        public void WeightUnitFailsBeforeAReadOrOnAnUnknownUnit() {
            Enable(Scale(weight: "3   001.250  000.500  000.75001t    00001"));

            // Before any read, and for the unknown unit 't', the value is the same 4 that lb maps
            // to. ResultCode tells them apart.
            Assert.Equal(4, scale.WeightUnit);
            Assert.Equal(FAILURE, ResultCode);
            Read();
            Assert.Equal(4, scale.WeightUnits);
            Assert.Equal(FAILURE, ResultCode);
            Assert.Equal(4, scale.WeightUnit);
            Assert.Equal(FAILURE, ResultCode);
        }

        [Fact]
        public void PropertiesAnswerAfterOpen() {
            SetDevices(Scale());
            scale.OpenService("Scale", "ZP900", null);

            Assert.Equal(1006000, scale.GetPropertyNumber(PIDX_ServiceObjectVersion));
            Assert.Equal(2, scale.GetPropertyNumber(PIDX_State));
            Assert.Equal(0, scale.GetPropertyNumber(PIDX_CapPowerReporting));
            Assert.Equal(2000, scale.GetPropertyNumber(PIDX_PowerState));
            Assert.Equal(1, scale.GetPropertyNumber(PIDXScal_CapZeroScale));
            Assert.Equal(SUCCESS, ResultCode);
            Assert.Equal("Contoso Weighing Scale", scale.GetPropertyString(PIDX_DeviceName));
            Assert.Equal("Contoso Weighing scale with USB-HID", scale.GetPropertyString(PIDX_DeviceDescription));
            Assert.StartsWith("ZP900 SO Driver", scale.GetPropertyString(PIDX_ServiceObjectDescription));
            Assert.Equal("nothing to say sorry", scale.GetPropertyString(PIDX_CheckHealthText));
            Assert.Equal(SUCCESS, ResultCode);

            // Read-only properties answer ILLEGAL and keep their value.
            scale.SetPropertyNumber(PIDXScal_MaximumWeight, 1);
            Assert.Equal(ILLEGAL, ResultCode);
            scale.SetPropertyString(PIDX_DeviceName, "other");
            Assert.Equal(ILLEGAL, ResultCode);
            Assert.Equal("Contoso Weighing Scale", scale.GetPropertyString(PIDX_DeviceName));
        }

        [Fact]
        public void PropertiesAnswerClosedBeforeOpen() {
            // String properties give the text CLOSED before open. ResultCodeExtended gives the
            // CLOSED code itself.
            Assert.Equal("CLOSED", scale.GetPropertyString(PIDX_DeviceName));
            Assert.Equal(CLOSED, ResultCode);
            Assert.Equal(CLOSED, scale.GetPropertyNumber(PIDX_ResultCodeExtended));
            scale.GetPropertyNumber(PIDXScal_CapZeroScale);
            Assert.Equal(CLOSED, ResultCode);
        }

        [Fact]
        public void UnsupportedCallsAnswerWithTheirCodes() {
            // Unsupported members answer CLOSED before open and ILLEGAL after; prices stay 0.
            Assert.Equal(0m, scale.UnitPrice);
            Assert.Equal(CLOSED, ResultCode);
            Enable(Scale());

            Assert.Equal(ILLEGAL, scale.CheckHealth(1));
            Assert.Equal(ILLEGAL, ResultCode);
            Assert.Equal(ILLEGAL, scale.ClearInput());
            Assert.Equal(ILLEGAL, scale.DisplayText("1.250 kg"));
            Assert.Equal(SUCCESS, scale.COFreezeEvents(1));
            Assert.Equal(0, scale.GetPropertyNumber(PIDXScal_AsyncMode));
            Assert.Equal(ILLEGAL, ResultCode);
            Assert.Equal(0m, scale.UnitPrice);
            Assert.Equal(ILLEGAL, ResultCode);
            scale.UnitPrice = 2m;
            Assert.Equal(ILLEGAL, ResultCode);
            Assert.Equal(0m, scale.SalesPrice);
            Assert.Equal(ILLEGAL, ResultCode);
            scale.SetUnitPrice(2m);
            Assert.Equal(0m, scale.GetUnitPrice());
            Assert.Equal(0m, scale.GetSalesPrice());
        }
    }

    /// <summary>
    /// Places for the ref arguments whose values the tests don't read.
    /// </summary>
    static class Unused {
        /// <summary>
        /// These are shared by every test, which is possible only because tests do not run in
        /// parallel.
        /// </summary>
        public static int Int;
        public static string Text = "";
    }

    /// <summary>
    /// Captures what native code writes to file descriptor 2, where the stand-in shows feature
    /// reports.
    /// </summary>
    static class NativeStandardError {
        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int oldFd, int newFd);

        [DllImport("libc")]
        static extern int close(int fd);

        /// <summary>
        /// Native code writes to descriptor 2 directly, so only redirecting that descriptor catches
        /// its output.
        /// </summary>
        public static string Capture(Action action) {
            string path = Path.GetTempFileName();
            // dup keeps a copy of the current stderr so it can be put back.
            int saved = dup(2);
            using (FileStream file = new FileStream(path, FileMode.Create)) {
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
                try {
                    action();
                }
                finally {
                    // Stderr is restored before the temp file is closed, so descriptor 2 never
                    // refers to a closed file. The saved copy is then released.
                    dup2(saved, 2);
                    close(saved);
                }
            }
            // The file is read only after the stream is disposed, when its writes are complete.
            string text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }
    }
}
