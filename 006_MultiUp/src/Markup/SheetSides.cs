/*
 * Bit flags for the two sides of a sheet, combinable bitwise.
 */
using System;

namespace MultiUp.Markup
{
	[Flags]
	internal enum SheetSides
	{
		None = 0,
		Frontpage = 1,
		Backpage = 2,
		/// <summary>
		/// Equals 3, with both single-side bits set.
		/// </summary>
		Both = Frontpage + Backpage,
	}
}
