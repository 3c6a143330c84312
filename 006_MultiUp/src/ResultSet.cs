/*
 * Bundles the jobs produced by a run with totals that the caller computes and passes in. Page and
 * sheet counts are instead summed from the jobs on every read, and per-record layout counts are
 * looked up in a dictionary.
 */
using System.Collections.Generic;
using MultiUp.Markup;

namespace MultiUp
{
    class ResultSet
    {
        private List<Job> jobs;
        private int totalRecordsWithOutput;
        private int totalPrintedLayouts;
        private int totalBlanks;
        private int totalSkips;
        private int totalPaddedBlanks;
        private Dictionary<int, int> numLayoutsPerRecord;

        public ResultSet(List<Job> jobs, int totalPrintedLayouts, int totalBlanks, int totalSkips, int totalPaddedBlanks, int totalRecordsWithOutput, Dictionary<int, int> numLayoutsPerRecord)
        {
            this.jobs = jobs;
            this.totalPrintedLayouts = totalPrintedLayouts;
            this.totalBlanks = totalBlanks;
            this.totalSkips = totalSkips;
            this.totalPaddedBlanks = totalPaddedBlanks;
            this.totalRecordsWithOutput = totalRecordsWithOutput;
            this.numLayoutsPerRecord = numLayoutsPerRecord;
        }

        public List<Job> Jobs
        {
            get { return this.jobs; }
        }

        /// <summary>
        /// Recomputed from the jobs on every call, so it follows any later change to their sheets.
        /// </summary>
        public int TotalPages
        {
            get
            {
                int result = 0;
                foreach (Job job in jobs)
                    result += job.PageCount;
                return result;
            }
        }

        public int TotalSheets
        {
            get
            {                
                int result = 0;
                foreach (Job job in jobs)
                    result += job.SheetCount;
                return result;
            }
        }

        public int TotalRecordsWithOutput
        {
            get { return totalRecordsWithOutput; }
        }

        public int TotalPrintedLayouts
        {
            get { return totalPrintedLayouts; }
        }


        public int TotalBlanks
        {
            get { return totalBlanks; }
            set { totalBlanks = value; }
        }

        public int TotalSkips
        {
            get { return totalSkips; }
            set { totalSkips = value; }
        }

        public int TotalPaddedBlanks
        {
            get { return totalPaddedBlanks; }
        }

        /// <summary>
        /// A record missing from the dictionary reports 0 rather than throwing.
        /// </summary>
        public int GetNumLayoutsPerRecord(int recordNumber)
        {
            int result;
            if (!numLayoutsPerRecord.TryGetValue(recordNumber, out result))
                return 0;
            return result;
        }

        /// <summary>
        /// Treats pageNumber as a running page count across jobs and returns true when it lands
        /// exactly on the end of a job: jobs of 4 and 6 pages give true for 4 and 10 and false for
        /// 5, and a number past the total, such as 11, gives false.
        /// </summary>
        public bool LastPageOfJob(int pageNumber)
        {
            int pageCount = 0;
            foreach (Job job in jobs)
            {
                pageCount += job.PageCount;
                if (pageCount >= pageNumber)
                    break;
            }
            return pageCount == pageNumber;
        }
    }
}
