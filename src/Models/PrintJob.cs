/*
 * A SQLite-mapped row for one print job: its file count, its added, started and finished times,
 * and Finished and Manual flags.
 */
using System;
using SQLite;

namespace Titanium_Blizzard
{
    public class PrintJob
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        [Indexed]
        public int NumberOfFiles { get; set; }
        public DateTime DateAdded { get; set; }
        public DateTime DateStarted { get; set; }
        public DateTime DateFinished { get; set; }
        public bool Finished { get; set; }
        public bool Manual { get; set; }
    }
}
