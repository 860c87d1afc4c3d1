// Does the part of the OPOS control object, which is not on this machine: it loads the service
// object, forwards one session of calls to it and prints each result.
using System;
using ZP900_SO_Driver;

namespace ZP900_SO_Example {
    static class Program {
        const int OPOS_E_SUCCESS = 0;
        const int PIDX_DeviceEnabled = 3;
        const int PIDX_ResultCode = 6;
        const int PIDX_ResultCodeExtended = 7;
        const int PIDXScal_MaximumWeight = 9001;
        const int PIDXScal_WeightUnits = 9002;

        static int Main() {
            IOPOSScale scale = new ScaleSO();

            scale.OpenService("Scale", "ZP900", null);
            // The outcome of the open is read back through GetOpenResult. Any nonzero code ends
            // the session with exit code 1 before any claim is tried.
            int openResult = scale.GetOpenResult();
            Console.WriteLine("OpenService: " + openResult);
            if (openResult != OPOS_E_SUCCESS)
                return 1;

            Console.WriteLine("ClaimDevice: " + scale.ClaimDevice(1000));
            // SetPropertyNumber returns nothing, so its outcome is read from the ResultCode
            // property straight after.
            scale.SetPropertyNumber(PIDX_DeviceEnabled, 1);
            Console.WriteLine("SetPropertyNumber(DeviceEnabled): " + scale.GetPropertyNumber(PIDX_ResultCode));

            int weight = 0;
            // The weight comes back through the ref argument; the result codes are read afterwards
            // from the properties.
            scale.ReadWeight(ref weight, 1000);
            Console.WriteLine("ReadWeight: " + weight + " (ResultCode " + scale.GetPropertyNumber(PIDX_ResultCode)
                + ", ResultCodeExtended " + scale.GetPropertyNumber(PIDX_ResultCodeExtended) + ")");
            Console.WriteLine("WeightUnits: " + scale.GetPropertyNumber(PIDXScal_WeightUnits));
            Console.WriteLine("MaximumWeight: " + scale.GetPropertyNumber(PIDXScal_MaximumWeight));

            Console.WriteLine("ZeroScale: " + scale.ZeroScale());
            Console.WriteLine("ReleaseDevice: " + scale.ReleaseDevice());
            Console.WriteLine("CloseService: " + scale.CloseService());
            return 0;
        }
    }
}
