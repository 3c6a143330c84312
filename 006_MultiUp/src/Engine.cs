using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MultiUp.Markup;

namespace MultiUp
{
	/// <summary>
	/// Represents how duplex mode handles the layouts
	/// </summary>
	public enum DuplexMirroring
	{
		/// <summary>
		/// No mirroring, just ordinary duplex
		/// </summary>
		None = 0,

		/// <summary>
		/// Mirror left to right
		/// </summary>
		Horizontal = 1,

		/// <summary>
		/// Mirror top to bottom
		/// </summary>
		Vertical = 2,
	}

	/// <summary>
	/// Engine of the multiup algorithm
	/// </summary>
	public static class Engine
	{
		#region C O N F I G U R A T I O N

		/// <summary>
		/// Duplex configuration for mirroring elements
		/// </summary>
		private static DuplexMirroring mirroringMode = DuplexMirroring.None;

		/// <summary>
		/// Reverses X-Loop
		/// </summary>
		private static bool reverseX = false;

		/// <summary>
		/// Reverses Y-Loop
		/// </summary>
		private static bool reverseY = false;

		/// <summary>
		/// Reverses Z-Loop
		/// </summary>
		private static bool reverseZ = false;

		/// <summary>
		/// Horizontal repetition
		/// </summary>
		private static int horizontalRepetition = 1;

		/// <summary>
		/// Vertical repetition
		/// </summary>
		private static int verticalRepetition = 1;

		/// <summary>
		/// If true, add empty layouts until stack is filled completely
		/// </summary>
		private static bool addPadding = false;

		/// <summary>
		/// If true, remove empty layouts from stack
		/// </summary>
		private static bool compressStack = true;

		/// <summary>
		/// Collate
		/// </summary>
		private static bool collate = true;

		/// <summary>
		/// Returns true, if the current duplex mode makes the layout duplex
		/// </summary>
		internal static bool IsDuplex
		{
			// Any mirroring mode other than None switches the whole engine to duplex, so there is
			// no separate duplex flag to keep in sync.
			get { return (mirroringMode != DuplexMirroring.None); }
		}

		/// <summary>
		/// Number of positions per page
		/// </summary>
		internal static int LayoutPositionsPerPage
		{
			// Example: 3 across by 2 down gives 6 positions per page.
			get { return horizontalRepetition * verticalRepetition; }
		}

		/// <summary>
		/// Number of positions per sheet
		/// </summary>
		internal static int LayoutPositionsPerSheet
		{
			// Duplex doubles this, so a 3 by 2 layout holds 12 positions per sheet.
			get { return PagesPerSheet * LayoutPositionsPerPage; }
		}

		/// <summary>
		/// Number of pages per sheet
		/// </summary>
		internal static int PagesPerSheet
		{
			get { return IsDuplex ? 2 : 1; }
		}

		/// <summary>
		/// Returns true, if the current layout is not only single up
		/// </summary>
		internal static bool IsMultiUp
		{
			get
			{
				return horizontalRepetition > 1 || verticalRepetition > 1;
			}
		}

		private static string priorities;

		#endregion

		#region P R O P E R T I E S

		/// <summary>
		/// In duplex mode, decides whether to mirror elements
		/// </summary>
		public static DuplexMirroring MirroringMode
		{
			get { return mirroringMode; }
			set { mirroringMode = value; }
		}

		/// <summary>
		/// Reverses loop direction in X
		/// </summary>
		public static bool ReverseX
		{
			get { return reverseX; }
			set { reverseX = value; }
		}

		/// <summary>
		/// Reverses loop direction in Y
		/// </summary>
		public static bool ReverseY
		{
			get { return reverseY; }
			set { reverseY = value; }
		}

		/// <summary>
		/// Reverses loop direction in Z
		/// </summary>
		public static bool ReverseZ
		{
			get { return reverseZ; }
			set { reverseZ = value; }
		}

		/// <summary>
		/// Sets the horizontal repetition
		/// </summary>
		public static int HorizontalRepetition
		{
			get { return horizontalRepetition; }
			set { horizontalRepetition = value; }
		}

		/// <summary>
		/// Sets the vertical repetition
		/// </summary>
		public static int VerticalRepetition
		{
			get { return verticalRepetition; }
			set { verticalRepetition = value; }
		}

		/// <summary>
		/// If true, add empty layouts until stack is filled completely
		/// </summary>
		public static bool AddPadding
		{
			get { return addPadding; }
			set { addPadding = value; }
		}

		/// <summary>
		/// If true, remove empty layouts from stack
		/// </summary>
		public static bool CompressStack
		{
			get { return compressStack; }
			set { compressStack = value; }
		}

		/// <summary>
		/// Collate mode
		/// </summary>
		public static bool Collate
		{
			get { return collate; }
			set { collate = value; }
		}

		/// <summary>
		/// Gets or sets the permutation of axes
		/// </summary>
		public static string Priorities
		{
			get { return priorities; }
			set
			{
				// The whole string must be three distinct letters from X, Y and Z; a null value
				// throws from Regex.IsMatch, not from this check.
				if (!Regex.IsMatch(value, "^(?:([X-Z])(?!.*\\1)){3}$")) { throw new ArgumentException("Priorities must be a permutation of \'XYZ\'"); }
				priorities = value;
			}
		}

		/// <summary>
		/// Sets the horizontal and vertical repetition (which usually are the same)
		/// </summary>
		/// <param name="hor"></param>
		/// <param name="ver"></param>
		public static void SetRepetition(int hor, int ver)
		{
			HorizontalRepetition = hor;
			VerticalRepetition = ver;
		}

		/// <summary>
		/// The job list
		/// </summary>
		private static List<Job> jobs = new List<Job>();

		/// <summary>
		/// Results are kept per set name, so switching Set later shows earlier calculations without
		/// recomputing.
		/// </summary>
		private static Dictionary<string, ResultSet> sets = new Dictionary<string, ResultSet>();

		#endregion

		#region R E S U L T S

		/// <summary>
		/// Returns the total number of pages to be created
		/// </summary>
		public static int TotalPages
		{
			get
			{
				// With no current set every total reads as zero rather than throwing.
				if (currentSet != null) { return currentSet.TotalPages; }
				return 0;
			}
		}

		/// <summary>
		/// Returns the total number of sheets to be created
		/// </summary>
		public static int TotalSheets
		{
			get
			{
				if (currentSet != null) { return currentSet.TotalSheets; }
				return 0;
			}
		}

		private static int totalRecordsWithOutput = 0;

		/// <summary>
		/// Returns the number of records with at least one output layout
		/// </summary>
		public static int TotalRecordsWithOutput
		{
			get
			{
				if (currentSet != null) { return currentSet.TotalRecordsWithOutput; }
				return 0;
			}
		}

		private static int totalPrintedLayouts = 0;

		/// <summary>
		/// Returns the number of layouts placed into the pages (without paddings)
		/// </summary>
		public static int TotalPrintedLayouts
		{
			get
			{
				if (currentSet != null) { return currentSet.TotalPrintedLayouts; }
				return 0;
			}
		}

		private static int totalBlanks = 0;

		/// <summary>
		/// Returns the number of blanks placed into the pages (without paddings)
		/// </summary>
		public static int TotalBlanks
		{
			get
			{
				if (currentSet != null) { return currentSet.TotalBlanks; }
				return 0;
			}
		}

		private static int totalSkips = 0;

		/// <summary>
		/// Returns the number of skipped layouts
		/// </summary>
		public static int TotalSkips
		{
			get
			{
				if (currentSet != null) { return currentSet.TotalSkips; }
				return 0;
			}
		}

		private static int totalPaddedBlanks = 0;

		/// <summary>
		/// Returns the number of blanks placed as paddings
		/// </summary>
		public static int TotalPaddedBlanks
		{
			get
			{
				if (currentSet != null) { return currentSet.TotalPaddedBlanks; }
				return 0;
			}
		}

		/// <summary>
		/// Returns the number of layouts for a given record
		/// </summary>
		/// <param name="recordNumber">Record number</param>
		/// <returns>Number of printed layouts</returns>
		public static int GetNumLayoutsPerRecord(int recordNumber)
		{
			if (currentSet != null) { return currentSet.GetNumLayoutsPerRecord(recordNumber); }
			return 0;
		}

		/// <summary>
		/// Returns true, if the given page is the last page of its job
		/// </summary>
		/// <param name="pageNumber">Page number</param>
		/// <returns>Boolean</returns>
		public static bool LastPageOfJob(int pageNumber)
		{
			if (currentSet != null) { return currentSet.LastPageOfJob(pageNumber); }
			// With no results every page counts as the last page of its job.
			return true;
		}

		#endregion

		#region S E T S

		private static string set = "";

		public static string Set
		{
			get { return set; }
			set {
				// Selecting a name with no stored results clears currentSet, so all totals read
				// zero until Calculate runs for that name.
				set = value;
				if (sets.ContainsKey(set)) {
					currentSet = sets[set];
				} else {
					currentSet = null;
				}
			}
		}

		private static ResultSet currentSet = null;

		#endregion

		#region C A L C U L A T E

		public delegate bool FireProgressHandler(int current, int max);

		public static event FireProgressHandler FireProgress;

		/// <summary>
		/// Max value for progress bar
		/// </summary>
		private static int progressMax;

		/// <summary>
		/// First record of the call, which counts as progress 1
		/// </summary>
		private static int progressFirstRecord;

		/// <summary>
		/// Calculates the stack and fills the joblist
		/// </summary>
		/// <param name="firstLayout">Number of first layout</param>
		/// <param name="lastLayout">Number of last layout</param>
		/// <param name="firstRecord">Number of first record</param>
		/// <param name="lastRecord">Number of last record</param>
		/// <param name="splitCount">Number of pages after which to split the job</param>
		/// <param name="splitBySheets">Use sheet count instead of page count for splitting</param>
		public static void Calculate(int firstLayout, int lastLayout, int firstRecord, int lastRecord, int splitCount, bool splitBySheets)
		{
			// Jobs and numLayoutsPerRecord are rebuilt on each call and nulled again at the end,
			// so they are only valid while Calculate runs.
			jobs = new List<Job>();
			int totalRecords = lastRecord - firstRecord + 1;
			// Progress is reported against the record count of the whole call, not of each split
			// chunk.
			progressMax = totalRecords;
			progressFirstRecord = firstRecord;

			// store layout numbers into fancy list
			List<Layout> layouts = new List<Layout>();
			for (int i = firstLayout; i <= lastLayout; i++)
			{
				layouts.Add(new Layout(i));
			}

			// initialize max numbers of layouts per record
			numLayoutsPerRecord = new Dictionary<int, int>(totalRecords);

			// reset counters
			totalPaddedBlanks = 0;
			totalPrintedLayouts = 0;
			totalBlanks = 0;
			totalSkips = 0;
			// Counters are static and accumulate across every chunk built by createJob below.
			totalRecordsWithOutput = 0;

			// reset job list
			jobs.Clear();

			// calculate split interval
			int splitInterval = ((splitBySheets || (splitCount <= 0)) ? totalRecords : splitCount);

			// loop over records
			for (int i = firstRecord; i <= lastRecord; i += splitInterval)
			{
				int layoutCount = 0;
				int paddedBlanksCount = 0;
				int recordsWithOutput = 0;
				// Example: records 1 to 10 with interval 4 give chunks 1-4, 5-8 and 9-10.
				int lastNumber = i + splitInterval - 1;
				if (lastNumber > lastRecord) { lastNumber = lastRecord; }
				var job = createJob(layouts, i, lastNumber, out layoutCount, out paddedBlanksCount, out recordsWithOutput);
				totalRecordsWithOutput += recordsWithOutput;
				totalPrintedLayouts += layoutCount;
				totalPaddedBlanks += paddedBlanksCount;

				// add job to jobs list (depending on z reversal)
				if (ReverseZ)
				{
					// With Z reversed, each job's stack is reversed and the job goes to the front,
					// so the overall job order is reversed as well.
					job.ReverseStack();
					jobs.Insert(0, job);
				}
				else
				{
					jobs.Add(job);
				}
			}

			// split result set by sheets, if option is true
			int sheetIndex = 0;
			if (splitBySheets && splitCount > 0)
			{
				for (int j = 0; j < jobs.Count; j++)
				{
					var job = jobs[j];
					for (int s = 0; s < job.Sheets.Count; s++)
					{
						// count sheets
						sheetIndex = sheetIndex + 1;

						// split according to the current sheet number and interval
						if (sheetIndex % splitCount == 0 && s != job.SheetCount - 1)
						{
							var newjob = new Job();
							jobs.Insert(j + 1, newjob);
							var sheets = job.Sheets.GetRange(s + 1, job.SheetCount - (s + 1));
							newjob.Sheets.AddRange(sheets);
							job.Sheets.RemoveRange(s + 1, job.SheetCount - (s + 1));
							break;
						}
					}
				}
			}

			// store new results to proper set
			var newSet = new ResultSet(jobs, totalPrintedLayouts, totalBlanks, totalSkips, totalPaddedBlanks, totalRecordsWithOutput, numLayoutsPerRecord);
			if (sets.ContainsKey(set))
			{
				sets[set] = newSet;
			}
			else
			{
				sets.Add(set, newSet);
			}
			currentSet = newSet;

			// reset counters
			totalPrintedLayouts = 0;
			totalBlanks = 0;
			totalSkips = 0;
			totalPaddedBlanks = 0;

			// reset job list
			jobs = null;
			numLayoutsPerRecord = null;
		}

		/// <summary>
		/// Gets the layout, record number and blank flag for given print page
		/// </summary>
		/// <param name="pageNumber">Printing page number</param>
		/// <param name="x">X-Position on page</param>
		/// <param name="y">Y-Position on page</param>
		/// <param name="layoutNo">(Output) Layout number</param>
		/// <param name="recordNo">(Output) Record Number</param>
		/// <param name="blank">(Output) Blank flag</param>
		public static void GetLayoutNoRecNo(int pageNumber, int x, int y, out int layoutNo, out int recordNo, out bool blank)
		{
			// Throws a NullReferenceException when no set is selected or calculated.
			if (currentSet.Jobs.Count == 0) { throw new InvalidOperationException("Job list is empty"); }

			layoutNo = 0;
			recordNo = 0;
			blank = true;

			int j = 0;
			int pn = pageNumber;
			// pageNumber is 1-based and spans all jobs; each full job's page count is subtracted
			// until the page falls inside a job. Pages past the end leave the outputs at 0, 0 and
			// blank.
			while (j < currentSet.Jobs.Count && currentSet.Jobs[j].PageCount < pn)
			{
				pn -= currentSet.Jobs[j].PageCount;
				j++;
			}
			if (j < currentSet.Jobs.Count)
			{
				var page = currentSet.Jobs[j].GetPage(pn - 1);
				// Positions outside the grid return -1 for layout and record and a non-blank flag,
				// which callers can tell apart from a real placeholder.
				if (x < 1 || x > horizontalRepetition || y < 1 || y > verticalRepetition)
				{
					layoutNo = -1;
					recordNo = -1;
					blank = false;
				}
				else
				{
					layoutNo = page.Placeholders[x - 1, y - 1].LayoutNumber;
					recordNo = page.Placeholders[x - 1, y - 1].RecordNumber;
					blank = page.Placeholders[x - 1, y - 1].IsBlank;
				}
			}
		}

		#region C A L L B A C K S

		public delegate bool CallbackLayoutIsSkippedHandler(int layoutNo, int recNo);
		public delegate bool CallbackLayoutIsBlankHandler(int layoutNo, int recNo);
		public delegate int CallbackGetNumberOfLayoutCopiesHandler(int layoutNo, int recNo);

		public static event CallbackLayoutIsSkippedHandler CallbackLayoutIsSkipped;
		public static event CallbackLayoutIsBlankHandler CallbackLayoutIsBlank;
		public static event CallbackGetNumberOfLayoutCopiesHandler CallbackGetNumberOfLayoutCopies;

		#endregion

		#region H E L P E R

		/// <summary>
		/// Without a handler no layout is skipped.
		/// </summary>
		internal static bool LayoutIsSkipped(int layoutNo, int recNo)
		{
			if (CallbackLayoutIsSkipped != null)
			{
				return CallbackLayoutIsSkipped(layoutNo, recNo);
			}
			return false;
		}

		internal static bool LayoutIsBlank(int layoutNo, int recNo)
		{
			if (CallbackLayoutIsBlank != null)
			{
				return CallbackLayoutIsBlank(layoutNo, recNo);
			}
			return false;
		}

		/// <summary>
		/// Without a handler every layout is printed once; a result of zero or less adds no copies.
		/// </summary>
		internal static int GetNumberOfLayoutCopies(int layoutNo, int recNo)
		{
			if (CallbackGetNumberOfLayoutCopies != null)
			{
				return CallbackGetNumberOfLayoutCopies(layoutNo, recNo);
			}
			return 1;
		}

		#endregion

		/// <summary>
		/// Contains the number of printed layouts for each record number
		/// </summary>
		private static Dictionary<int, int> numLayoutsPerRecord;

		/// <summary>
		/// Creates a job from given criteria
		/// </summary>
		/// <param name="layouts">List of layouts</param>
		/// <param name="firstRecord">First record number</param>
		/// <param name="lastRecord">Last record number</param>
		/// <param name="layoutCount">Number of layouts on the page(s)</param>
		/// <param name="paddedBlanksCount">Number of padding pages</param>
		/// <param name="recordsWithOutput">Number of records with at least one output layout</param>
		/// <returns>A job</returns>
		private static Job createJob(List<Layout> layouts, int firstRecord, int lastRecord, out int layoutCount, out int paddedBlanksCount, out int recordsWithOutput)
		{
			// reset counter
			recordsWithOutput = 0;

			// get priorities string
			string prio = Priorities;

			// initialize result lists
			Job job = new Job();
			layoutCount = 0;
			paddedBlanksCount = 0;

			// initialize positions
			int paddingX = -1;
			int paddingY = -1;
			int paddingZ = -1;

			// compute page positions per page
			int posPerPage = LayoutPositionsPerPage;

			// initialize progress timer
			DateTime time = DateTime.Now;

			// loop over records
			List<Layout> copiesList = new List<Layout>();
			for (int recNum = firstRecord; recNum <= lastRecord; recNum++)
			{
				// fire progress only if 100ms elapsed since last call
				if ((DateTime.Now - time).TotalMilliseconds > 100 && FireProgress != null)
				{
					FireProgress(recNum - progressFirstRecord + 1, progressMax);
					time = DateTime.Now;
				}

				copiesList.Clear();

				// initialize list of lists of copies
				List<List<Layout>> alllayouts = new List<List<Layout>>();

				// fill required number of each layout into list
				foreach (Layout layout in layouts)
				{
					// The same Layout instances are reused for every record, so the blank flag is
					// reset here from the callback each time.
					layout.IsBlank = LayoutIsBlank(layout.Index, recNum);
					if (!layout.IsBlank && LayoutIsSkipped(layout.Index, recNum))
					{
						// With padding a skipped layout keeps its position as a blank, so the grid
						// stays aligned across records; without padding it is dropped and counted.
						if (AddPadding)
						{
							layout.IsBlank = true;
						}
						else
						{
							totalSkips++;
							continue;
						}
					}

					if (layout.IsBlank) { totalBlanks++; }

					// get number of copies of current layout
					// get printing pagination (either 1 when padded or number in the file)
					List<Layout> list = new List<Layout>();
					alllayouts.Add(list);

					int numCopies = 1;
					// Padding forces one copy per layout so every record takes the same number of
					// positions.
					if (!AddPadding) { numCopies = GetNumberOfLayoutCopies(layout.Index, recNum); }
					for (int lc = 0; lc < numCopies; lc++)
					{
						list.Add(layout);
						if (layout.IsBlank)
						{
							// Blank copies are counted in paddedBlanksCount, and also in
							// totalBlanks above, so one blank adds to both.
							paddedBlanksCount++;
						}
						else
						{
							layoutCount++;
							if (!numLayoutsPerRecord.ContainsKey(recNum))
							{
								numLayoutsPerRecord.Add(recNum, 1);
								recordsWithOutput++;
							}
							else
							{
								numLayoutsPerRecord[recNum]++;
							}
						}
					}

				}

				// if duplex, pad number of layouts to even number
				if (IsDuplex)
				{
					// initialize evenly sized layouts list
					if (alllayouts.Count % 2 != 0) { alllayouts.Add(new List<Layout>()); }

					// fill with dummy commands
					for (int i = 0; i < alllayouts.Count; i += 2)
					{
						List<Layout> set1 = alllayouts[i];
						List<Layout> set2 = alllayouts[i + 1];
						// The shorter side of a pair is filled with blanks of the other side's
						// layout number so front and back copies match one for one.
						while (set1.Count < set2.Count) { Layout l = new Layout(set2[0].Index); l.IsBlank = true; set1.Add(l); }
						while (set2.Count < set1.Count) { Layout l = new Layout(set1[0].Index); l.IsBlank = true; set2.Add(l); }
					}
				}

				if (Collate)
				{
					// flatten list
					for (int num = 0; ; num++)
					{
						bool found = false;
						for (int ls = 0; ls < alllayouts.Count; ++ls)
						{
							var ll = alllayouts[ls];
							if (num < ll.Count)
							{
								found = true;
								copiesList.Add(ll[num]);
								if (IsDuplex) { copiesList.Add(alllayouts[++ls][num]); }
							}
						}
						if (!found) { break; }
					}
				}
				else
				{
					for (int ls = 0; ls < alllayouts.Count; ++ls)
					{
						var ll = alllayouts[ls];
						for (int num = 0; num < ll.Count; ++num)
						{
							copiesList.Add(ll[num]);
							if (IsDuplex) { copiesList.Add(alllayouts[ls + 1][num]); }
						}
						// In duplex the partner list was already emitted alongside, so it is
						// skipped.
						if (IsDuplex) { ls++; }
					}
				}

				// free memory of intermediate list
				alllayouts = null;

				// initialize padding and blanks when completely empty layout is provided
				if (AddPadding && copiesList.Count > 0)
				{
					// When padding, each new record begins on the first free position after the
					// previous record.
					while (!job.CurrentIsFree) { job.MoveNext(true); }
					if (paddingZ == -1)
					{
						paddingX = job.PositionX;
						paddingY = job.PositionY;
						paddingZ = job.PositionZ;
					}
					else if (paddingZ != job.PositionZ)
					{
						// When a record starts on a new stack level, the positions before the
						// remembered starting X and Y are filled with blank placeholders so every
						// level starts at the same spot.
						while (paddingX != job.PositionX || paddingY != job.PositionY)
						{
							job.CurrentLayoutNumber = 0;
							job.CurrentRecordNumber = 0;
							job.CurrentIsBlank = true;
							while (!job.CurrentIsFree) { job.MoveNext(true); }
						}
						paddingZ = job.PositionZ;
					}
				}

				// store layouts in result list
				foreach (Layout currentCopy in copiesList)
				{
					while (!job.CurrentIsFree) { job.MoveNext(true); }
					job.CurrentLayoutNumber = currentCopy.Index;
					job.CurrentRecordNumber = recNum;
					job.CurrentIsBlank = currentCopy.IsBlank;
				}
			}

			// fill band by group of pages for duplex (or single up), number of pages in stack must be a multiple of pagesPerBand or vertRepetition
			if (AddPadding && !prio.Substring(2, 1).Equals("Z"))
			{
				// Number of layout slots per record, halved in duplex because front and back share
				// a slot. Example: 5 layouts in duplex gives 3.
				int layoutSlots = (int)Math.Ceiling((double)layouts.Count / (IsDuplex ? 2 : 1));

				while (true)
				{
					bool success1 = false, success2 = false;
					if (prio[0].Equals('Z'))
					{
						success1 = job.SheetCount % posPerPage == 0;
						int numJobs = job.SheetCount / posPerPage;
						success2 = ((numJobs % layoutSlots) != 0);
					}
					else if (prio[0].Equals('X'))
					{
						success1 = job.SheetCount % horizontalRepetition == 0;
						int numJobs = (int)Math.Ceiling((double)layoutSlots / horizontalRepetition);
						success2 = (((job.SheetCount / horizontalRepetition) % numJobs) != 0);
					}
					else if (prio[0].Equals('Y'))
					{
						success1 = job.SheetCount % verticalRepetition == 0;
						int numJobs = (int)Math.Ceiling((double)layoutSlots / verticalRepetition);
						success2 = (((job.SheetCount / verticalRepetition) % numJobs) != 0);
					}
					

					// Stops once the sheet count is a multiple of the group size and the number of
					// groups divides evenly by the layout slots; otherwise adds an empty sheet and
					// checks again.
					if (success1 && !success2) { break; } // ok filling ok see "finish by compressing" under
					
					// add blank page
					Sheet sheet = new Sheet();
					job.Sheets.Add(sheet);
				}
			}

			// compress stack if necessary
			if (CompressStack)
			{
				// Compression is skipped with padding and Z last so that padded blanks keep their
				// positions.
				if (!(AddPadding && prio[2].Equals('Z')))
				{
					job.CompressStack();
				}
			}

			return job;
		}

		#endregion
	}
}
