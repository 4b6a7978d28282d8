/*
 * A SQLite-mapped row for a named tray under a PrinterId, with an Enabled flag; PrinterId and Name
 * are indexed.
 */
using SQLite;
using System;

namespace Titanium_Blizzard
{
    public class Tray
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [Indexed]
        public Guid PrinterId { get; set; }
        [Indexed]
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public DateTime DateAdded { get; set; }

    }
}
