/*
 * One entitlement mapping as returned by an entitlement search: ids, status strings, validity and
 * expiry flags, quantity and platform details. The dates are held as plain strings, so this type
 * does no date parsing or checking.
 */
using System;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class EntitlementSearchMapping
    {
        public uint entitlementID { get; set; }
        public string mappingStatus { get; set; }
        public string status { get; set; }
        public string consolidatedStatus { get; set; }
        public bool entitlementNotYetValid { get; set; }
        public bool mappingNotYetValid { get; set; }
        public bool entitlementExpired { get; set; }
        public bool mappingExpired { get; set; }
        public uint franchiseID { get; set; }
        public string creationDate { get; set; }
        public string modifyDate { get; set; }
        public string description { get; set; }
        public string businessID { get; set; }
        public bool consumable { get; set; }
        /// <summary>
        /// Declared unsigned, so a negative quantity cannot be represented.
        /// </summary>
        public uint quantity { get; set; }
        public System.Guid buid { get; set; }
        public string platform { get; set; }
        public uint entitlementMappingID { get; set; }
        public uint bundleID { get; set; }
        public bool stackable { get; set; }
        public uint productID { get; set; }
        public uint publisherID { get; set; }
        public uint categoryID { get; set; }
        /// <summary>
        /// A reference-type array, so it stays null unless a value is assigned.
        /// </summary>
        public int[] platformIDs { get; set; }
        public string name { get; set; }
        public string inGameID { get; set; }
    }
}
