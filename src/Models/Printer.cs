/*
 * A SQLite-mapped row for a printer, with a default flag and separate boolean switches for policy
 * sorting, round-robin by document or by policy, and document-type sorting and routing.
 */
using System;
using SQLite;

namespace Titanium_Blizzard
{
    public class Printer
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [Indexed]
        public string Name { get; set; }
        public DateTime DateAdded { get; set; }
        public bool DefaultPrinter { get; set; }
        public bool SortByPolicy { get; set; }
        public bool RoundRobinByDocument { get; set; }
        public bool RoundRobinByPolicy { get; set; }
        public bool UseDocumentTypeSorting { get; set; }
        public bool UseDocumentTypeRouting { get; set; }
    }
}
