/*
 * Drives the static imposition Engine the way its caller does: each test sets Engine's shared
 * options through setUp, calls Calculate, then reads totals and placements back through the
 * Engine's getters and the slots helper. Every option lives on the static Engine and so carries
 * over from test to test, which is why setUp resets all of them. Each test also names its own Set,
 * under which, as ResultsAreKeptPerSet shows, results are kept. Placements are compared as arrays
 * of "layout/record" strings, one per grid position.
 */
using System;
using System.Collections.Generic;
using MultiUp;
using Xunit;

/// <summary>
/// The imposition engine, as its caller drives it: set up the static Engine, Calculate, read results.
/// </summary>
public class MultiUpTests
{
	/// <summary>
	/// Resets every option a test depends on, because the static Engine keeps them between tests.
	/// Set names the store that later reads use, so each test passes its own name.
	/// </summary>
	static void setUp(int hor, int ver, DuplexMirroring mirroring, string set)
	{
		Engine.SetRepetition(hor, ver);
		Engine.MirroringMode = mirroring;
		Engine.ReverseX = Engine.ReverseY = Engine.ReverseZ = false;
		Engine.Priorities = "XYZ";
		Engine.AddPadding = false;
		Engine.CompressStack = true;
		Engine.Collate = true;
		Engine.Set = set;
	}

	/// <summary>
	/// Walks one page with y outer and x inner, so a 2 by 1 grid yields [x1, x2] and a 1 by 2 grid
	/// yields [y1, y2]. A blank slot reads as "-" and any other as layout/record; a position with
	/// nothing placed comes back as 0/0, as the tests expect.
	/// </summary>
	static List<string> slots(int page)
	{
		List<string> result = new List<string>();
		for (int y = 1; y <= Engine.VerticalRepetition; y++)
			for (int x = 1; x <= Engine.HorizontalRepetition; x++)
			{
				int layout, record;
				bool blank;
				Engine.GetLayoutNoRecNo(page, x, y, out layout, out record, out blank);
				result.Add(blank ? "-" : layout + "/" + record);
			}
		return result;
	}

	[Fact]
	public void SimplexGridPlacesEveryLayoutOfEveryRecord()
	{
		setUp(2, 2, DuplexMirroring.None, "simplex");
		// As the totals below show, this places layouts 1 to 3 of records 1 to 10 on a 2 by 2
		// grid: 3 × 10 = 30 placements. Slots reading 0/0 hold nothing and are skipped, and every
		// other slot must be unique.
		Engine.Calculate(1, 3, 1, 10, 0, false);
		Assert.Equal(30, Engine.TotalPrintedLayouts);
		Assert.Equal(10, Engine.TotalRecordsWithOutput);
		Assert.Equal(3, Engine.GetNumLayoutsPerRecord(4));
		// In simplex each sheet carries one page, so the two counts match.
		Assert.Equal(Engine.TotalPages, Engine.TotalSheets);
		HashSet<string> placed = new HashSet<string>();
		for (int page = 1; page <= Engine.TotalPages; page++)
			foreach (string slot in slots(page))
				if (slot != "0/0")
					Assert.True(placed.Add(slot), slot + " placed twice");
		Assert.Equal(30, placed.Count);
		Assert.True(Engine.LastPageOfJob(Engine.TotalPages));
	}

	[Fact]
	public void DuplexPutsTheBackBehindItsFrontInBothMirroringModes()
	{
		// Two layouts a record: layout 2 is the back of layout 1, mirrored across the sheet.
		setUp(2, 1, DuplexMirroring.Horizontal, "duplex");
		// On a 2 by 1 grid with horizontal mirroring, record 1 sits left on page 1 and its layout
		// 2 lands right on page 2, so the back row is the front row reversed. Vertical mirroring
		// on a 1 by 2 grid does the same across rows.
		Engine.Calculate(1, 2, 1, 2, 0, false);
		Assert.Equal(1, Engine.TotalSheets);
		Assert.Equal(2, Engine.TotalPages);
		Assert.Equal(new[] { "1/1", "1/2" }, slots(1));
		Assert.Equal(new[] { "2/2", "2/1" }, slots(2));

		setUp(1, 2, DuplexMirroring.Vertical, "duplex");
		Engine.Calculate(1, 2, 1, 2, 0, false);
		Assert.Equal(new[] { "1/1", "1/2" }, slots(1));
		Assert.Equal(new[] { "2/2", "2/1" }, slots(2));

		// Without mirroring, duplex is expected to count one sheet per page, as in simplex.
		setUp(2, 1, DuplexMirroring.None, "duplex");
		Engine.Calculate(1, 2, 1, 2, 0, false);
		Assert.Equal(Engine.TotalPages, Engine.TotalSheets);
	}

	[Fact]
	public void CallbacksSkipBlankAndCopyLayouts()
	{
		setUp(1, 1, DuplexMirroring.None, "callbacks");
		Engine.CallbackLayoutIsSkippedHandler skip = (layout, record) => layout == 2 && record == 1;
		Engine.CallbackLayoutIsBlankHandler blank = (layout, record) => layout == 3 && record == 2;
		Engine.CallbackGetNumberOfLayoutCopiesHandler copies = (layout, record) => layout == 1 ? 2 : 1;
		Engine.CallbackLayoutIsSkipped += skip;
		Engine.CallbackLayoutIsBlank += blank;
		Engine.CallbackGetNumberOfLayoutCopies += copies;
		try
		{
			// With one slot a page, the handlers skip layout 2 of record 1, blank layout 3 of
			// record 2 and ask for two copies of layout 1. That gives 1 skip, 1 blank and 6
			// printed placements, while the layout count per record stays 3.
			Engine.Calculate(1, 3, 1, 2, 0, false);
			Assert.Equal(1, Engine.TotalSkips);
			Assert.Equal(1, Engine.TotalBlanks);
			// record 1: 1, 1, 3; record 2: 1, 1, 2 (3 is blank)
			Assert.Equal(6, Engine.TotalPrintedLayouts);
			Assert.Equal(3, Engine.GetNumLayoutsPerRecord(1));

			Engine.AddPadding = true;
			Engine.Calculate(1, 3, 1, 2, 0, false);
			// padding keeps the skipped layout's place as a blank and prints one copy of each
			Assert.Equal(0, Engine.TotalSkips);
			Assert.Equal(2, Engine.TotalBlanks);
			// 3 layouts × 2 records = 6 positions, minus the 2 blanks, gives 4: under padding the
			// copies handler no longer adds a second copy of layout 1.
			Assert.Equal(4, Engine.TotalPrintedLayouts);
		}
		finally
		{
			// The events are static, so leaving the handlers attached would alter every later
			// Calculate in the process.
			Engine.CallbackLayoutIsSkipped -= skip;
			Engine.CallbackLayoutIsBlank -= blank;
			Engine.CallbackGetNumberOfLayoutCopies -= copies;
		}
	}

	[Fact]
	public void SplittingByPagesAndBySheetsEndsJobs()
	{
		setUp(1, 1, DuplexMirroring.None, "split");
		// The fifth argument splits the 6 single-slot pages into jobs of 2, so pages 2 and 4 end a
		// job and page 3 does not. With the last argument true the split counts sheets instead,
		// here 3 a job, ending jobs at pages 3 and 6.
		Engine.Calculate(1, 1, 1, 6, 2, false);
		Assert.Equal(6, Engine.TotalPages);
		Assert.True(Engine.LastPageOfJob(2));
		Assert.False(Engine.LastPageOfJob(3));
		Assert.True(Engine.LastPageOfJob(4));

		Engine.Calculate(1, 1, 1, 6, 3, true);
		Assert.True(Engine.LastPageOfJob(3));
		Assert.False(Engine.LastPageOfJob(2));
		Assert.True(Engine.LastPageOfJob(6));
	}

	[Fact]
	public void ReversedZTurnsTheStackAround()
	{
		setUp(1, 1, DuplexMirroring.None, "z");
		Engine.Calculate(1, 1, 1, 3, 0, false);
		// forward holds the first run's pages 1 to 3 and backward the reversed run's pages 3 to 1;
		// their equality means ReverseZ only turns the page order around.
		List<string> forward = new List<string> { slots(1)[0], slots(2)[0], slots(3)[0] };
		Engine.ReverseZ = true;
		Engine.Calculate(1, 1, 1, 3, 0, false);
		List<string> backward = new List<string> { slots(3)[0], slots(2)[0], slots(1)[0] };
		Assert.Equal(forward, backward);
	}

	[Fact]
	public void PaddingStartsEachRecordAtTheSamePlace()
	{
		setUp(2, 1, DuplexMirroring.None, "padding");
		// With XZY on a 2 by 1 grid, records run on after each other, so record 1's third layout
		// shares page 2 with record 2's first.
		Engine.Priorities = "XZY";
		Engine.Calculate(1, 3, 1, 3, 0, false);
		Assert.Equal(new[] { "3/1", "1/2" }, slots(2));

		// Padding fills the rest of page 2 with a blank so that record 2 starts again at the left
		// of page 3. The 9 placements are still 3 layouts × 3 records.
		Engine.AddPadding = true;
		Engine.Calculate(1, 3, 1, 3, 0, false);
		Assert.Equal(new[] { "3/1", "-" }, slots(2));
		Assert.Equal(new[] { "1/2", "2/2" }, slots(3));
		Assert.Equal(9, Engine.TotalPrintedLayouts);
	}

	[Fact]
	public void CompressingTheStackDropsEmptyPositions()
	{
		setUp(2, 1, DuplexMirroring.None, "compress");
		// With Z first, each record goes down the stack before X moves. Uncompressed, 5 records
		// take 5 pages and the right column of page 1 stays 0/0. Compressed, they fit in 3 pages,
		// the next whole number above 5 / 2, with record 4 beside record 1.
		Engine.Priorities = "ZXY";
		Engine.CompressStack = false;
		Engine.Calculate(1, 1, 1, 5, 0, false);
		Assert.Equal(5, Engine.TotalPages);
		Assert.Equal(new[] { "1/1", "0/0" }, slots(1));

		Engine.CompressStack = true;
		Engine.Calculate(1, 1, 1, 5, 0, false);
		Assert.Equal(3, Engine.TotalPages);
		Assert.Equal(new[] { "1/1", "1/4" }, slots(1));
	}

	[Fact]
	public void ResultsAreKeptPerSet()
	{
		setUp(1, 1, DuplexMirroring.None, "small");
		Engine.Calculate(1, 1, 1, 2, 0, false);
		// Switching back to small reads its own 2 pages although large was calculated after it,
		// and a set never calculated reads 0.
		Engine.Set = "large";
		Engine.Calculate(1, 1, 1, 7, 0, false);
		Engine.Set = "small";
		Assert.Equal(2, Engine.TotalPages);
		Engine.Set = "never calculated";
		Assert.Equal(0, Engine.TotalPages);
	}

	[Fact]
	public void PrioritiesMustBeAPermutationOfXYZ()
	{
		// Any string that is not a permutation of X, Y and Z throws on assignment. The value set
		// here stays on Engine until the next setUp.
		Assert.Throws<ArgumentException>(() => Engine.Priorities = "XXY");
		Engine.Priorities = "ZXY";
		Assert.Equal("ZXY", Engine.Priorities);
	}

	[Fact]
	public void ASlotOutsideTheGridReadsAsMinusOne()
	{
		setUp(2, 2, DuplexMirroring.None, "outside");
		Engine.Calculate(1, 1, 1, 4, 0, false);
		int layout, record;
		bool blank;
		// Column 3 lies outside the 2 by 2 grid, so both numbers come back as -1 and blank as
		// false.
		Engine.GetLayoutNoRecNo(1, 3, 1, out layout, out record, out blank);
		Assert.Equal(-1, layout);
		Assert.Equal(-1, record);
		Assert.False(blank);
	}
}
