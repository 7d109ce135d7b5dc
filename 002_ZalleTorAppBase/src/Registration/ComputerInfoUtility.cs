/*
 * Gathers identity data for the local machine. It reads the host name from the IP global
 * properties, collects physical addresses from every network interface that reports one, and
 * resolves the host name through DNS into a comma-separated string of addresses of one IP family.
 * GetComputerInfo runs these steps in that order and passes the host name into the DNS lookup.
 * Lookup failures become an empty address string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalleTor.App.Base.Registration;

public static class ComputerInfoUtility
{
    public static ComputerInfo GetComputerInfo(IpVersionEnum ipVersion)
    {
        string computerName = GetComputerName();
        List<string> macAddresses = getMacAddresses();
        ComputerInfo result = new ComputerInfo(computerName, macAddresses);
        // If the host name is null or empty, the DNS step is skipped and IpAddress is an empty
        // string.
        result.IpAddress = getIpAddresses(computerName, ipVersion);
        return result;
    }

    public static string GetComputerName()
    {
        IPGlobalProperties localMachineInfo = IPGlobalProperties.GetIPGlobalProperties();
        if (localMachineInfo != null)
        {
            return localMachineInfo.HostName;
        }
        return null;
    }

    private static List<string> getMacAddresses()
    {
        List<string> result = new List<string>();
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
        if (nics != null && nics.Length > 0)
        {
            foreach (NetworkInterface nic in nics)
            {
                PhysicalAddress address = nic.GetPhysicalAddress();
                if (address != null)
                {
                    var bytes = address.GetAddressBytes();
                    // Interfaces reporting zero address bytes are skipped. Each kept address is
                    // added as PhysicalAddress.ToString gives it: hex digits with no separators.
                    if (bytes != null && address.GetAddressBytes().Length > 0)
                    {
                        result.Add(address.ToString());
                    }
                }
            }
        }

        return result;
    }

    private static string getIpAddresses(string hostName, IpVersionEnum ipVersion)
    {
        AddressFamily addressFamily;
        switch (ipVersion)
        {
            case IpVersionEnum.ipv4:
                addressFamily = AddressFamily.InterNetwork;
                break;

            case IpVersionEnum.ipv6:
                addressFamily = AddressFamily.InterNetworkV6;
                break;

            default:
                // An unknown enum value throws here, before any DNS lookup is made.
                throw new NotImplementedException($"Neznámá verze ip adresy: \"{ipVersion}\".");
        }

        List<string> ipAddressList = new();

        if (!string.IsNullOrEmpty(hostName))
        {
            IPAddress[] ipAddresses = null;
            try
            {
                // Any resolution error is logged as a warning and treated as "no addresses", so
                // the caller never sees it.
                ipAddresses = Dns.GetHostAddresses(hostName);          
            }
            catch (Exception exception)
            {
                if (Logger.Log.IsWarnEnabled)
                {
                    Logger.Log.Warn("Během načítání IP adres stanice došlo k chybě:", exception);
                }

                ipAddresses = null;
            }
            
            if (ipAddresses != null)
            {
                foreach (IPAddress actAddress in ipAddresses)
                {
                    // Addresses of the other family are dropped. With ipv4 selected, IPv6 results
                    // are discarded, and the reverse.
                    if ((actAddress != null)
                        && (actAddress.AddressFamily == addressFamily))
                    {
                        ipAddressList.Add(actAddress.ToString());
                    }
                }
            }
        }

        // Two matches A and B become "A, B"; no matches give "".
        return string.Join(", ", ipAddressList.ToArray());
    }

    public enum IpVersionEnum
    {
        ipv4, ipv6
    }
}
