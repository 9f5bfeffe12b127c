/*
 * Holds one change-history entry: a timestamp with its text description.
 */
namespace JalteNix
{
    using System;

    public class ChangeHistoryItem
    {
        public DateTime DateTime { get; set; }

        public string Description { get; set; }
    }
}
