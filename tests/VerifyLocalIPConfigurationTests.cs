/*
 * Checks VerifyLocalIPConfigurationSettings against the loopback adapter, with one found flag for
 * each setting. The overall result is true when only the gateway is missing, and false when the
 * address is not found.
 */
using System.Net;
using Xunit;

namespace DalroNor.Tests
{
    public class VerifyLocalIPConfigurationTests
    {
        static readonly IPAddress LoopbackMask = IPAddress.Parse("255.0.0.0");
        static readonly IPAddress GatewayThatNoAdapterHas = IPAddress.Parse("127.0.0.254");

        [Fact]
        public void TheLoopbackAddressAndItsMaskAreFound()
        {
            bool foundLocalIpAddress, foundSubnetMask, foundDefaultGateway;

            bool result = new FlashLoaderControllerClient().VerifyLocalIPConfigurationSettings(IPAddress.Loopback, LoopbackMask, GatewayThatNoAdapterHas, out foundLocalIpAddress, out foundSubnetMask, out foundDefaultGateway);

            Assert.True(result);
            Assert.True(foundLocalIpAddress);
            Assert.True(foundSubnetMask);
            Assert.False(foundDefaultGateway);
        }

        [Fact]
        public void AnAddressThatNoAdapterHoldsIsNotFoundButAnotherAddressCarriesTheMask()
        {
            bool foundLocalIpAddress, foundSubnetMask, foundDefaultGateway;

            bool result = new FlashLoaderControllerClient().VerifyLocalIPConfigurationSettings(IPAddress.Parse("127.0.0.5"), LoopbackMask, GatewayThatNoAdapterHas, out foundLocalIpAddress, out foundSubnetMask, out foundDefaultGateway);

            Assert.False(result);
            Assert.False(foundLocalIpAddress);
            Assert.True(foundSubnetMask);
            Assert.False(foundDefaultGateway);
        }
    }
}
