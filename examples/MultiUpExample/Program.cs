using System;
using MultiUp;

/// <summary>
/// A caller of the imposition engine: 3 layouts over 10 records on a 2 x 2 grid, duplex mirrored
/// left to right; prints the totals and, page by page, what each slot holds.
/// </summary>
static class Program
{
	static void Main()
	{
		Engine.SetRepetition(2, 2);
		Engine.MirroringMode = DuplexMirroring.Horizontal;
		Engine.Priorities = "XYZ";
		Engine.Collate = true;
		Engine.CompressStack = true;
		Engine.AddPadding = false;
		Engine.Set = "example";
		Engine.Calculate(1, 3, 1, 10, 0, false);

		Console.WriteLine("pages {0}, sheets {1}, records with output {2}, printed layouts {3}, blanks {4}, skips {5}, padded blanks {6}",
			Engine.TotalPages, Engine.TotalSheets, Engine.TotalRecordsWithOutput, Engine.TotalPrintedLayouts,
			Engine.TotalBlanks, Engine.TotalSkips, Engine.TotalPaddedBlanks);
		for (int page = 1; page <= Engine.TotalPages; page++)
		{
			Console.Write("page {0,2}{1}:", page, Engine.LastPageOfJob(page) ? " (last of job)" : "");
			for (int y = 1; y <= Engine.VerticalRepetition; y++)
				for (int x = 1; x <= Engine.HorizontalRepetition; x++)
				{
					int layout, record;
					bool blank;
					Engine.GetLayoutNoRecNo(page, x, y, out layout, out record, out blank);
					Console.Write("  [{0},{1}] layout {2} record {3}{4}", x, y, layout, record, blank ? " blank" : "");
				}
			Console.WriteLine();
		}
	}
}
