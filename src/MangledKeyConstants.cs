namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Key parts of the InstCommonAccessKey challenge/response check.
    /// </summary>
    /// <remarks>
    /// The instrument's real key values are not part of this source; these are placeholders.
    /// </remarks>
    internal static class MangledKeyConstants
    {
        // challenge code entry key parts (client side)
        internal const string Key3_HI = "KEY3_HI_PLACEHOLDER";
        /// <summary>
        /// HI and BF are registered with ChallengeCodeEntry.AddKey together with the random mask.
        /// </summary>
        internal const string Key3_BF = "KEY3_BF_PLACEHOLDER";

        // authentication key entry parts (answers a client's challenge)
        internal const string Key3_IF = "KEY3_IF_PLACEHOLDER";
        /// <summary>
        /// IF and BR form the authentication key entry. IR alone is registered as the validator.
        /// </summary>
        internal const string Key3_BR = "KEY3_BR_PLACEHOLDER";

        // validator key (checks a client's code)
        internal const string Key3_IR = "KEY3_IR_PLACEHOLDER";
    }
}
