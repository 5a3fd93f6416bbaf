/*
 * Holds a user's membership tier and point balances. DisplayMembership folds the raw tier into one
 * of three labels, and IsTierActive checks a tier against that label and the end date.
 */
using System;

namespace EVNOVIO.Models
{
    public sealed class MembershipInfo
    {
        public string Membership { get; set; } = "free";
        public DateTimeOffset? MembershipEnd { get; set; }
        public long Points { get; set; }
        public long PurchasedPoints { get; set; }
        public long TotalPoints { get; set; }
        public bool CanCheckin { get; set; }

        /// <summary>
        /// Any value other than max or pro, in any case and including null, shows as "free".
        /// </summary>
        public string DisplayMembership
        {
            get
            {
                if (string.Equals(Membership, "max", StringComparison.OrdinalIgnoreCase))
                {
                    return "MAX";
                }
                if (string.Equals(Membership, "pro", StringComparison.OrdinalIgnoreCase))
                {
                    return "Pro";
                }
                return "free";
            }
        }

        /// <summary>
        /// Matches case-insensitively, and a missing end date counts as active. For example, tier
        /// "pro" with an end date of yesterday returns false.
        /// </summary>
        public bool IsTierActive(string tier)
        {
            if (!string.Equals(DisplayMembership, tier, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (MembershipEnd.HasValue)
            {
                return MembershipEnd.Value > DateTimeOffset.Now;
            }
            return true;
        }
    }
}
