/*
 * Turns a device-type name into a new device: miniDSP builds one from a fixed XML file, APOEQ
 * builds an APO device, and any other name gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLRIZO.Tools.Filters;

namespace SOLRIZO.Tools.Filters.Devices
{
    public class DSPFactory
    {
        public static List<string> SupportedDevices { get { return "miniDSP,APOEQ".Split(',').ToList(); } }

        public static DSPDevice GetDevice(string deviceType)
        {
            if (deviceType == "miniDSP") { return new MiniDSP.MiniDevice(@"C:\xcalc\miniSHARC.xml"); }
            if (deviceType == "APOEQ") { return new APOEQ.APODevice(); }
            return null;
        }
    }
}
