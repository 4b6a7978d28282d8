/*
 * A SQLite-mapped row pairing a TrayId with a DeliverableTypeId, with its own Enabled flag and
 * both ids indexed.
 */
using System;
using SQLite;

namespace Titanium_Blizzard
{
    public class TrayDeliverableType
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [Indexed]
        public Guid TrayId { get; set; }
        [Indexed]
        public Guid DeliverableTypeId { get; set; }
        public bool Enabled { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
