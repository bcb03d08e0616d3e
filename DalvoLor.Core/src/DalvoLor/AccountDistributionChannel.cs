/*
 * Reduces channel text to one of two known names or empty, chooses the account or package channel
 * by sign-in state, and gives contact text only for the spray-alliance channel.
 */
using System;

namespace DalvoLor
{
    public static class AccountDistributionChannel
    {
        public static string Normalize(string value)
        {
            // Null becomes empty and case and outer spaces are dropped, so " Official " yields
            // "official"; any other value yields "".
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "spray-alliance":
                    return "spray-alliance";
                case "official":
                    return "official";
                default:
                    return "";
            }
        }

        public static string Resolve(bool signedIn, string accountChannel, string packageChannel)
        {
            // When signed out, the account channel is ignored.
            if (!signedIn) return Normalize(packageChannel);
            return Normalize(accountChannel);
        }

        public static string Contact(string channel)
        {
            // Input is normalized first, so " SPRAY-ALLIANCE " also matches; every other channel
            // gets "".
            return Normalize(channel) == "spray-alliance"
                ? "示例渠道官方群：100000000"
                : "";
        }
    }
}
