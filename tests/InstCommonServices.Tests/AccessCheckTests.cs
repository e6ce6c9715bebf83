/*
 * Asks the harness for a challenge for one client name, then passes the challenge itself, the
 * challenge plus one and an empty string to CreateInstance as the code, and expects no remote
 * interface after each.
 */
using Xunit;

namespace Agilent.SA.InstCommonServices.Tests
{
    public class AccessCheckTests
    {
        [Fact]
        public void CreateInstanceRefusesCodesThatWereNotIssued()
        {
            string challenge = InstSpecificStorageServiceTestHarness.GetChallengeCode("AccessCheckTests");
            uint challengeCode;
            // The challenge must parse as decimal uint text, or the plus-one code below could not
            // be built from it.
            Assert.True(uint.TryParse(challenge, out challengeCode));

            InstSpecificStorageServiceTestHarness.CreateInstance("AccessCheckTests", challenge, null);
            Assert.Null(InstSpecificStorageServiceTestHarness.RemoteInterface);

            InstSpecificStorageServiceTestHarness.CreateInstance("AccessCheckTests", (challengeCode + 1).ToString(), null);
            Assert.Null(InstSpecificStorageServiceTestHarness.RemoteInterface);

            InstSpecificStorageServiceTestHarness.CreateInstance("AccessCheckTests", string.Empty, null);
            Assert.Null(InstSpecificStorageServiceTestHarness.RemoteInterface);
        }
    }
}
