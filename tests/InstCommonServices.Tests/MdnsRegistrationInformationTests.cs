/*
 * Checks how mdns registration entries merge: service flags are joined, and the port kept is the
 * lowest one that is set, with -1 meaning no port.
 */
using Keysight.Ccl.Api.Lxi;
using Xunit;

namespace Agilent.SA.InstCommonServices.Tests
{
    public class MdnsRegistrationInformationTests
    {
        [Fact]
        public void CombineAndAddJoinServicesAndKeepLowestValidPort()
        {
            var unset = new MdnsRegistrationInformation(MdnsServiceTypes.None, -1);
            var telnet5025 = new MdnsRegistrationInformation(MdnsServiceTypes.SCPITelnet, 5025);
            // This entry declares no service, yet its port still takes part in the merge, because
            // ports merge apart from the service flags.
            var telnet5024 = new MdnsRegistrationInformation(MdnsServiceTypes.None, 5024);

            var combined = MdnsRegistrationInformation.Combine(telnet5025, telnet5024);
            Assert.Equal(MdnsServiceTypes.SCPITelnet, combined.ServicesSupported);
            // The ports are 5025 and 5024, so the lower 5024 is kept even though it came from the
            // entry with no service.
            Assert.Equal(5024, combined.ScpiTelnetPort);

            // Because -1 counts as unset, 5025 survives in either argument order; only two unset
            // inputs leave -1.
            Assert.Equal(5025, MdnsRegistrationInformation.Combine(unset, telnet5025).ScpiTelnetPort);
            Assert.Equal(5025, MdnsRegistrationInformation.Combine(telnet5025, unset).ScpiTelnetPort);
            Assert.Equal(-1, MdnsRegistrationInformation.Combine(unset, unset).ScpiTelnetPort);

            var aggregate = MdnsRegistrationInformation.DefaultValue;
            // Add changes aggregate in place; starting from DefaultValue, one Add yields exactly
            // the added entry.
            aggregate.Add(telnet5025);
            Assert.Equal(new MdnsRegistrationInformation(MdnsServiceTypes.SCPITelnet, 5025), aggregate);
            aggregate.Add(unset);
            Assert.Equal(5025, aggregate.ScpiTelnetPort);
            // The port drops to 5024, while the SCPITelnet flag from the earlier Add stays set.
            aggregate.Add(telnet5024);
            Assert.Equal(new MdnsRegistrationInformation(MdnsServiceTypes.SCPITelnet, 5024), aggregate);
        }
    }
}
