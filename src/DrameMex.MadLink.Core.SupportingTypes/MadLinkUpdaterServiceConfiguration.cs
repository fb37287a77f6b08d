/*
 * Pairs each download interval the server may send with a static default of the same name. Only
 * the nullable instance properties are data members, so the defaults are never serialized.
 */
using System;
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    /// <summary>
    /// The download intervals the server sets for a machine. A null interval means the server
    /// left it unset, and the caller falls back to the matching default.
    /// </summary>
    [DataContract]
    public class MadLinkUpdaterServiceConfiguration
    {
        /// <summary>
        /// A caller resolves an interval as CostQohUpdateInterval ?? CostQohUpdateIntervalDefault,
        /// which gives 12 hours when the server sent null.
        /// </summary>
        public static TimeSpan CostQohUpdateIntervalDefault { get; } = TimeSpan.FromHours(12);

        public static TimeSpan DrugRestrictionUpdateIntervalDefault { get; } = TimeSpan.FromHours(24);

        public static TimeSpan MasterTableUpdateIntervalDefault { get; } = TimeSpan.FromHours(24);

        public static TimeSpan QuantityOnHandUpdateIntervalDefault { get; } = TimeSpan.FromHours(1);

        public static TimeSpan UserItemUpdateIntervalDefault { get; } = TimeSpan.FromHours(1);

        /// <summary>
        /// At 30 minutes, this is the shortest default; the others range from one hour to 24 hours.
        /// </summary>
        public static TimeSpan WebPortalCostUpdateIntervalDefault { get; } = TimeSpan.FromMinutes(30);

        public static TimeSpan WeCareItemUpdateIntervalDefault { get; } = TimeSpan.FromHours(24);

        /// <summary>
        /// Only null falls back to the default. A TimeSpan.Zero sent by the server is a real value
        /// and is used as it is.
        /// </summary>
        [DataMember]
        public TimeSpan? CostQohUpdateInterval { get; set; }

        [DataMember]
        public TimeSpan? DrugRestrictionUpdateInterval { get; set; }

        [DataMember]
        public TimeSpan? MasterTableUpdateInterval { get; set; }

        [DataMember]
        public TimeSpan? QuantityOnHandUpdateInterval { get; set; }

        [DataMember]
        public TimeSpan? UserItemUpdateInterval { get; set; }

        [DataMember]
        public TimeSpan? WebPortalCostUpdateInterval { get; set; }

        [DataMember]
        public TimeSpan? WeCareItemUpdateInterval { get; set; }
    }
}
