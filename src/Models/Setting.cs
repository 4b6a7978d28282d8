/*
 * A SQLite-mapped key-value row; MaxLength caps the indexed Key column at 128 characters.
 */
using SQLite;
using System;

namespace Titanium_Blizzard
{
    public class Setting
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [MaxLength(128), Indexed]
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
