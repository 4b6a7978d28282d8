/*
 * A SQLite-mapped row recording a file by name and path; only Name is indexed.
 */
using System;
using SQLite;

namespace Titanium_Blizzard
{
    public class LocalFile
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [Indexed]
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
