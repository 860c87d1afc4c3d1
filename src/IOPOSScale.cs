/*
 * Declares the COM-visible contract of a scale service object: opening and claiming the device,
 * reading weight, zeroing, pricing and indexed property access.
 */
using System.Runtime.InteropServices;

namespace ZP900_SO_Driver
{
    /// <summary>
    /// Dual lets clients bind late through IDispatch or early through the vtable, so the fixed GUID
    /// and member order define binding; reordering members breaks early-bound clients.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("FD1E7388-0F02-4D69-AD9A-192DE11DE848")]
    public interface IOPOSScale
    {
        int CheckHealth(int Level);
        int ClaimDevice(int Timeout);
        int ClearInput();
        int CloseService();
        int COFreezeEvents(int bFreeze);
        int DirectIO(int Command, ref int pData, ref string pString);
        int DisplayText(string sText);
        int GetOpenResult();
        int GetPropertyNumber(int PropIndex);
        string GetPropertyString(int PropIndex);
        decimal GetSalesPrice();
        decimal GetUnitPrice();
        int OpenService(string deviceClass, string DeviceName, object pDispatch);
        /// <summary>
        /// The weight comes back through pWeightData, separate from the int return value.
        /// </summary>
        int ReadWeight(ref int pWeightData, int Timeout);
        int ReleaseDevice();
        void SetPropertyNumber(int PropIndex, int Number);
        void SetPropertyString(int PropIndex, string pString);
        void SetUnitPrice(decimal currencyUnitPrice);
        int ZeroScale();
        decimal UnitPrice { get; set; }
        decimal SalesPrice { get; }
        int WeightUnit { get; }
        int WeightUnits { get; }
    }
}
