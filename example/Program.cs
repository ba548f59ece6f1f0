// Updates a controller's firmware through its flash loader: the caller's part and no more.
using System;
using System.Net;

namespace DalroNor.Example
{
    static class Program
    {
        /// <summary>
        /// Usage: FirmwareUpdateExample &lt;local IP&gt; &lt;controller IP&gt; &lt;firmware file&gt;
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: FirmwareUpdateExample <local IP> <controller IP> <firmware file>");
                return 2;
            }
            byte[] localIpAddressBytes = IPAddress.Parse(args[0]).GetAddressBytes();
            byte[] controllerIpAddressBytes = IPAddress.Parse(args[1]).GetAddressBytes();

            int result = new FlashLoaderControllerClient().UpdateFirmware6000(localIpAddressBytes, controllerIpAddressBytes, args[2]);
            Console.WriteLine("UpdateFirmware6000 returned " + result + ".");
            return result == 0 ? 0 : 1;
        }
    }
}
