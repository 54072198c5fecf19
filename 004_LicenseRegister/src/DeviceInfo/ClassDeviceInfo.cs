/*
 * Reads two hardware identifiers for this machine: a MAC address picked from the network
 * interfaces, and any named property of the WMI Win32_ComputerSystemProduct class. The two methods
 * are independent and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace DeviceInfo
{
    class ClassDeviceInfo
    {
        /// <summary>
        /// Scans every adapter and keeps only Ethernet and Wi-Fi ones whose lowercased description
        /// lacks "virtual". Ethernet matches go to one list and Wi-Fi matches to another, each in
        /// enumeration order. The address is PhysicalAddress.ToString output, which is hex digits
        /// without separators, e.g. 001A2B3C4D5E.
        /// </summary>
        public string GetMacAddress()
        {
            NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();

            List<MACINFO> lsMacInfomation = new List<MACINFO>();

            List<MACINFO> lsMacInfo = new List<MACINFO>();

            string strMACAddress;
            foreach (NetworkInterface n in networks)
            {

                if ((n.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                     (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                {
                    if (n.Description.ToLower().Contains("virtual") == false)
                    {

                        MACINFO m_InputMac = new MACINFO();
                        m_InputMac.strMacAddress = n.GetPhysicalAddress().ToString();
                        m_InputMac.MacType = n.NetworkInterfaceType;
                        if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {

                            lsMacInfomation.Add(m_InputMac);

                        }
                        else
                        {
                            if (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                            {
                                lsMacInfo.Add(m_InputMac);
                            }
                        }
                    }
                }
            }

            // Picks the first Ethernet match, else the first Wi-Fi match, else returns an empty
            // string when both lists are empty.
            strMACAddress = "";
            if (lsMacInfomation.Count != 0)
            {
                strMACAddress = lsMacInfomation[0].strMacAddress;
            }
            else
            {
                if (lsMacInfo.Count != 0)
                {
                    strMACAddress = lsMacInfo[0].strMacAddress;
                }
            }

            return strMACAddress;
        }

        /// <summary>
        /// Returns the named property of the queried product objects as a string. If the query
        /// yields several objects the last one wins, and if it yields none the result stays empty.
        /// </summary>
        public string GetSelectDeviceInfo(string strDevice)
        {
            string strRetMacAddr = "";

            using (ManagementObjectSearcher mos = new ManagementObjectSearcher(new SelectQuery("select * from Win32_ComputerSystemProduct")))
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    using (mo)
                    {
                        strRetMacAddr = mo[strDevice].ToString();
                    }
                }
            }
            return strRetMacAddr;
        }
    }
}
