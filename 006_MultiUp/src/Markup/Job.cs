/*
 * Keeps a growing list of sheets for one job and a three-axis cursor (column X, row Y, page Z)
 * that walks their placeholder grids to fill them. MoveNext advances the cursor through the axes
 * in the order given by Engine.Priorities, and an axis moves on only when the one before it wraps.
 * The Current* properties read and write the placeholder under the cursor; on odd (back) pages the
 * coordinates are reflected by the mirroring mode. Sheets are created on demand whenever a page
 * past the end is touched, and CompressStack later moves content from trailing sheets into free
 * cells on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MultiUp.Markup
{
    class Job
    {
        /// <summary>
        /// Cursor column and row in front-page terms; Z is a page index where, in duplex, even
        /// values are front pages and odd values are back pages.
        /// </summary>
        int positionX;
        int positionY;
        int positionZ;

        /// <summary>
        /// Grows through GetSheet; CompressStack is the only member here that removes entries.
        /// </summary>
        List<Sheet> sheets = new List<Sheet>();

        internal Job()
        {
            // Starts the cursor at the corner that the Reverse flags make the first cell.
            InitializePosition();
        }



        internal int SheetCount
        {
            get { return Sheets.Count; }
        }

        internal int PageCount
        {
            // Every sheet contributes Engine.PagesPerSheet pages, whether or not its cells are
            // used.
            get { return SheetCount * Engine.PagesPerSheet; }
        }

        internal List<Sheet> Sheets
        {
            get { return sheets; }
        }



        internal int PositionX
        {
            get { return positionX; }
            set { positionX = value; }
        }

        internal int PositionY
        {
            get { return positionY; }
            set { positionY = value; }
        }

        internal int PositionZ
        {
            get { return positionZ; }
            set { positionZ = value; }
        }

        /// <summary>
        /// On a back page under horizontal mirroring the column is reflected so the back cell lines
        /// up with the front cell behind it: with HorizontalRepetition 3, X 0 maps to 2 and X 1
        /// stays 1.
        /// </summary>
        private int MirroredPositionX
        {
            get
            {
                if (Engine.MirroringMode == DuplexMirroring.Horizontal && PositionZ % 2 != 0)
                    return Engine.HorizontalRepetition - PositionX - 1;
                else
                    return PositionX;
            }
        }

        /// <summary>
        /// Same reflection for rows under vertical mirroring; front pages and the other mode pass Y
        /// through unchanged.
        /// </summary>
        private int MirroredPositionY
        {
            get
            {
                if (Engine.MirroringMode == DuplexMirroring.Vertical && PositionZ % 2 != 0)
                    return Engine.VerticalRepetition - PositionY - 1;
                else
                    return PositionY;
            }
        }



        /// <summary>
        /// Each Current* member resolves the page from Z (adding sheets if needed) and indexes the
        /// placeholder at the mirrored coordinates; because the grid is an array of structs, the
        /// setters change the stored element in place.
        /// </summary>
        internal bool CurrentIsFree
        {
            get { return GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].IsFree; }
        }

        internal bool CurrentIsBlank
        {
            get { return GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].IsBlank; }
            set { GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].IsBlank = value; }
        }

        internal int CurrentLayoutNumber
        {
            get { return GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].LayoutNumber; }
            set { GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].LayoutNumber = value; }
        }

        internal int CurrentRecordNumber
        {
            get { return GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].RecordNumber; }
            set { GetPage(PositionZ).Placeholders[MirroredPositionX, MirroredPositionY].RecordNumber = value; }
        }

        /// <summary>
        /// Sheet holding page Z; like GetPage, it appends sheets if Z points beyond the list.
        /// </summary>
        internal Sheet CurrentSheet
        {
            get { return GetSheet(PositionZ / Engine.PagesPerSheet); }
        }



        /// <summary>
        /// Appends empty sheets until sheetIndex exists, so reading any index past the end grows
        /// the job: with 2 sheets, GetSheet(4) adds three.
        /// </summary>
        internal Sheet GetSheet(int sheetIndex)
        {
            while (SheetCount <= sheetIndex)
                sheets.Add(new Sheet());

            return Sheets[sheetIndex];
        }

        /// <summary>
        /// Without duplex each sheet has one page and pageIndex is used as the sheet index. In
        /// duplex the remainder picks the side: if PagesPerSheet is 2, index 5 is the back page of
        /// sheet 2.
        /// </summary>
        internal Page GetPage(int pageIndex)
        {
            if (!Engine.IsDuplex)
                return GetSheet(pageIndex).FrontPage;
            else
            {
                Sheet s = GetSheet(pageIndex / Engine.PagesPerSheet);
                if (pageIndex % Engine.PagesPerSheet == 0)
                    return s.FrontPage;
                else
                    return s.BackPage;
            }
        }

        /// <summary>
        /// Duplex first: from a front page it only steps to the back page at the same X,Y and
        /// returns; from a back page it goes back to the front and then advances as in simplex, so
        /// front and back cells are filled in pairs.
        /// </summary>
        internal void MoveNext(bool allowSheetsToBeAdded)
        {
            bool didMove = false;

            if (Engine.IsDuplex)
            { 
                if (PositionZ % 2 == 0)
                {
                    PositionZ += 1;
                    return;
                }
                else
                    PositionZ -= 1;
            }
            

            // Advances the highest-priority axis; the next axis moves only if this one wrapped,
            // like the digits of an odometer.
            switch (Engine.Priorities[0])
            {
                case 'X': didMove = MovePositionX(); break;
                case 'Y': didMove = MovePositionY(); break;
                case 'Z': didMove = MovePositionZ(allowSheetsToBeAdded); break;
            }

            if (didMove)
            {
                didMove = false;
                switch (Engine.Priorities[1])
                {
                    case 'X': didMove = MovePositionX(); break;
                    case 'Y': didMove = MovePositionY(); break;
                    case 'Z': didMove = MovePositionZ(allowSheetsToBeAdded); break;
                }

                if (didMove)
                {
                    didMove = false;
                    switch (Engine.Priorities[2])
                    {
                        case 'X': didMove = MovePositionX(); break;
                        case 'Y': didMove = MovePositionY(); break;
                        case 'Z': didMove = MovePositionZ(allowSheetsToBeAdded); break;
                    }

                    // Reached only when all three axes wrapped; Z reports a wrap only when sheets
                    // may not be added.
                    if (didMove)
                        PositionZ += 1;
                }
            }
        }

        /// <summary>
        /// Steps two pages in duplex so Z stays on front pages. When sheets may not be added it
        /// resets Z to 0 and reports a wrap once Z reaches past the last sheet: duplex with 3
        /// sheets, Z 4 becomes 6, ceil(6/2) = 3 &gt;= 3, so Z resets. Otherwise it never reports a
        /// wrap and GetSheet grows the job instead.
        /// </summary>
        private bool MovePositionZ(bool allowSheetsToBeAdded)
        {
            PositionZ += Engine.IsDuplex ? 2 : 1;
            if (!allowSheetsToBeAdded)
                if ((int)Math.Ceiling(PositionZ / (Engine.IsDuplex ? 2.0 : 1.0)) >= SheetCount)
                {
                    PositionZ = 0;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Steps the row forward or, with ReverseY, backward, and returns true only when it wraps
        /// to the opposite edge.
        /// </summary>
        private bool MovePositionY()
        {
            if (Engine.ReverseY)
            {
                PositionY -= 1;
                if (PositionY < 0)
                {
                    PositionY = Engine.VerticalRepetition - 1;
                    return true;
                }
            }
            else
            {
                PositionY += 1;
                if (PositionY >= Engine.VerticalRepetition)
                {
                    PositionY = 0;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as MovePositionY for columns, using ReverseX and HorizontalRepetition.
        /// </summary>
        private bool MovePositionX()
        {
            if (Engine.ReverseX)
            {
                PositionX -= 1;
                if (PositionX < 0)
                {
                    PositionX = Engine.HorizontalRepetition - 1;
                    return true;
                }
            }
            else
            {
                PositionX += 1;
                if (PositionX >= Engine.HorizontalRepetition)
                {
                    PositionX = 0;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Runs only for multi-up jobs where Z is the first or second priority; in every other case
        /// the sheets are left unchanged.
        /// </summary>
        internal void CompressStack()
        {
            if (!Engine.IsMultiUp || (Engine.Priorities[0] != 'Z' && Engine.Priorities[1] != 'Z'))
                return;

            List<Point> freePoints = new List<Point>();
            List<Point> occupiedPoints = new List<Point>();

            // Starts with every grid cell and keeps only those free on both sides of every sheet
            // scanned; the scan stops early once none remain.
            for (int y = 0; y < Engine.VerticalRepetition; y++)
                for (int x = 0; x < Engine.HorizontalRepetition; x++)
                    freePoints.Add(new Point(x, y));

            foreach (Sheet s in Sheets)
            {
                List<Point> pointsToRemove = new List<Point>();
                foreach (Point p in freePoints)
                {
                    if (!s.IsPointFree(p.X, p.Y, SheetSides.Both))
                        pointsToRemove.Add(p);
                }
                foreach (Point p in pointsToRemove)
                {
                    freePoints.Remove(p);
                    occupiedPoints.Add(p);
                }
                if (freePoints.Count == 0)
                    break;
            }

            // If some cell is unused on every sheet, the sheet count is scaled by the share of
            // used cells: a 2x2 grid with 10 sheets and 3 used cells gives ratio 0.75, 7.5,
            // ceiling 8, so sheets 8 and 9 are removed and their content refilled.
            if (freePoints.Count > 0)
            {
                int totalCells = Engine.HorizontalRepetition * Engine.VerticalRepetition;
                int occupiedCells = totalCells - freePoints.Count;

                // The two roundings trim floating-point noise so that a product which should be
                // whole does not round up to one sheet more.
                double ratio = Math.Round((double)occupiedCells / totalCells, 12);

                int lastUsedSheet = (int)Math.Ceiling(Math.Round(SheetCount * ratio, 2));

                List<Sheet> sheetsToRemove = new List<Sheet>();
                for (int i = lastUsedSheet; i < SheetCount; i++)
                    sheetsToRemove.Add(Sheets[i]);

                Sheets.RemoveRange(lastUsedSheet, SheetCount - lastUsedSheet);

                // Resetting the cursor makes the loop below fill the first free cells from the
                // start of the remaining sheets.
                InitializePosition();

                // Removed sheets are read in the same cell order the cursor uses, and cells with
                // no front content are skipped.
                foreach (Sheet s in sheetsToRemove)
                {
                    for (int y = 0; y < Engine.VerticalRepetition; y++)
                    {
                        int yy = Engine.ReverseY ? Engine.VerticalRepetition - 1 - y : y;
                        for (int x = 0; x < Engine.HorizontalRepetition; x++)
                        {
                            int xx = Engine.ReverseX ? Engine.HorizontalRepetition - 1 - x : x;
                            if (s.FrontPage.Placeholders[xx, yy].IsFree)
                                continue;

                            // Passing false keeps the cursor within the remaining sheets, wrapping
                            // to page 0 instead of adding new ones.
                            while (!CurrentIsFree)
                                MoveNext(false);

                            CurrentLayoutNumber = s.FrontPage.Placeholders[xx, yy].LayoutNumber;
                            CurrentRecordNumber = s.FrontPage.Placeholders[xx, yy].RecordNumber;
                            CurrentIsBlank = s.FrontPage.Placeholders[xx, yy].IsBlank;

                            // From a front page MoveNext steps to the back page at the same cell,
                            // and the back content is read from the removed sheet's mirrored cell,
                            // matching how the cursor reflects coordinates.
                            if (Engine.IsDuplex)
                            {
                                MoveNext(false);
                                if (Engine.MirroringMode == DuplexMirroring.Horizontal)
                                {
                                    CurrentLayoutNumber = s.BackPage.Placeholders[Engine.HorizontalRepetition - xx - 1, yy].LayoutNumber;
                                    CurrentRecordNumber = s.BackPage.Placeholders[Engine.HorizontalRepetition - xx - 1, yy].RecordNumber;
                                    CurrentIsBlank = s.BackPage.Placeholders[Engine.HorizontalRepetition - xx - 1, yy].IsBlank;
                                }
                                else
                                {
                                    CurrentLayoutNumber = s.BackPage.Placeholders[xx, Engine.VerticalRepetition - yy - 1].LayoutNumber;
                                    CurrentRecordNumber = s.BackPage.Placeholders[xx, Engine.VerticalRepetition - yy - 1].RecordNumber;
                                    CurrentIsBlank = s.BackPage.Placeholders[xx, Engine.VerticalRepetition - yy - 1].IsBlank;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Z always restarts at 0; X and Y start at the far edge when the matching Reverse flag is
        /// set.
        /// </summary>
        private void InitializePosition()
        {
            PositionX = Engine.ReverseX ? Engine.HorizontalRepetition - 1 : 0;
            PositionY = Engine.ReverseY ? Engine.VerticalRepetition - 1 : 0;
            PositionZ = 0;
        }

        /// <summary>
        /// Reverses the sheet order in place and leaves the placeholders unchanged.
        /// </summary>
        internal void ReverseStack()
        {
            Sheets.Reverse();
        }

        /// <summary>
        /// Marks the free cells blank on the current sheet only.
        /// </summary>
        internal void Pad()
        {
            CurrentSheet.Pad();
        }
    }
}
