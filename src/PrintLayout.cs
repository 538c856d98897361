using System;
using System.Collections.Generic;

namespace EtikettenDruck
{
    public enum SlotState
    {
        Used,
        Empty,
        Skipped
    }

    // One place of a sheet: a label with its lines, a free place or a missing one.
    public sealed class Slot
    {
        public SlotState State;
        public List<string> Lines = new List<string>();
    }

    public static class PrintLayout
    {
        /// <summary>
        /// Spreads count labels over sheets of perPage places. A place gets -2 where isSkipped says
        /// it is missing, the next label index where it is free, and -1 when the labels have run
        /// out. As many sheets as the labels need; none for no labels.
        /// </summary>
        public static List<int[]> Compute(int count, int perPage, Func<int, int, bool> isSkipped)
        {
            List<int[]> pages = new List<int[]>();
            if (perPage <= 0) return pages;
            int next = 0;
            for (int page = 0; next < count; page++)
            {
                int[] plan = new int[perPage];
                for (int position = 0; position < perPage; position++)
                {
                    if (isSkipped(page, position)) plan[position] = -2;
                    else plan[position] = next < count ? next++ : -1;
                }
                pages.Add(plan);
            }
            return pages;
        }
    }
}
