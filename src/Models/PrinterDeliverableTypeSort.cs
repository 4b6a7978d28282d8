/*
 * A SQLite-mapped row pairing a PrinterId with a DeliverableTypeId and a SortOrder; both ids are
 * indexed, so lookups work from either side.
 */
using SQLite;
using System;

namespace Titanium_Blizzard
{
    public class PrinterDeliverableTypeSort
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        public int SortOrder { get; set; }
        [Indexed]
        public Guid PrinterId { get; set; }
        [Indexed]
        public Guid DeliverableTypeId { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
