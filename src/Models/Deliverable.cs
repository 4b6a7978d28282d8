/*
 * A SQLite-mapped row for one document, with its ids and dates, flags for download and print
 * progress, and sort order and batch fields.
 */
using System;
using SQLite;

namespace Titanium_Blizzard
{
    public class Deliverable
    {
        public bool ToPrint { get; set; }
        [PrimaryKey]
        public Guid Id { get; set; }
        /// <summary>
        /// [Indexed] makes SQLite-net create an index on each marked column when it creates the
        /// table.
        /// </summary>
        [Indexed]
        public Guid BriteCoreId { get; set; }
        [Indexed]
        public Guid RevisionId { get; set; }
        [Indexed]
        public DateTime DateAdded { get; set; }
        [Indexed]
        public DateTime PrintDate { get; set; }
        [Indexed]
        public Guid PrintJobId { get; set; }
        public string Name { get; set; }
        public string FileType { get; set; }
        public string PolicyNumber { get; set; }
        public bool Downloaded { get; set; }
        public bool Printed { get; set; }
        public int SortOrder { get; set; }
        public string Batch { get; set; }
    }
}
