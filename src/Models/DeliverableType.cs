/*
 * A SQLite-mapped row naming a deliverable type, with its own sort order and the RegEx and System
 * flags.
 */
using System;
using SQLite;

namespace Titanium_Blizzard
{
    public class DeliverableType
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [Indexed]
        public string Name { get; set; }
        public DateTime DateAdded { get; set; }
        public int SortOrder { get; set; }
        public bool RegEx { get; set; }
        public bool System { get; set; }
    }
}
