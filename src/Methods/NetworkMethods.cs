/*
 * Returns the first IPv4 address found on any network interface that is up and is not loopback, as
 * text, and returns the loopback address when no such address exists.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DOTNET_projecty_api_2.Methods
{
    public class NetworkMethods
    {
        public string GetIPAddress()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Select(x => x.Address)
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}
