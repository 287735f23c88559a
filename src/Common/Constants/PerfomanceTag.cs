using System;

namespace BusinessLayer.Common.Constants
{
    /// <summary>
    /// Log lines that mark where a timed operation starts and how long it took.
    /// </summary>
    public static class PerfomanceTag
    {
        public static string GetStartTag(string name)
        {
            return name + " started";
        }

        public static string GetCompletedTag(string name, TimeSpan elapsed)
        {
            return name + " completed in " + elapsed;
        }
    }
}
