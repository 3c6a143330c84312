/*
 * Pairs a front page with a back page that exists only in duplex, and answers questions about cell
 * use and padding across both sides.
 */
namespace MultiUp.Markup
{
    class Sheet
    {
        Page frontPage;
        Page backPage;

        internal Sheet()
        {
            frontPage = new Page();
            if (Engine.IsDuplex)
                backPage = new Page();
        }

        internal Page FrontPage
        {
            get { return frontPage; }
        }

        internal Page BackPage
        {
            get { return backPage; }
        }

        /// <summary>
        /// Checks only the requested sides. The back page is read at the cell reflected by the
        /// mirroring mode, and if neither mode is set the back is not checked. Returns true only
        /// when every checked side is free.
        /// </summary>
        internal bool IsPointFree(int x, int y, SheetSides sides)
        {
            bool result = true;
            if ((sides & SheetSides.Frontpage) == SheetSides.Frontpage)
                result &= FrontPage.Placeholders[x, y].IsFree;

            if ((sides & SheetSides.Backpage) == SheetSides.Backpage)
            {
                if (Engine.MirroringMode == DuplexMirroring.Horizontal)
                    result &= BackPage.Placeholders[Engine.HorizontalRepetition - x - 1, y].IsFree;
                else if (Engine.MirroringMode == DuplexMirroring.Vertical)
                    result &= BackPage.Placeholders[x, Engine.VerticalRepetition - y - 1].IsFree;

            }
            return result;
        }

        /// <summary>
        /// Returns the padded cells from both sides in duplex, or from the front page alone
        /// otherwise.
        /// </summary>
        internal int Pad()
        {
            int result = FrontPage.Pad();
            if (Engine.IsDuplex)
                result += BackPage.Pad();
            return result;
        }
    }
}
