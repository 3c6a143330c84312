/*
 * Holds the placeholder grid for one side of a sheet, sized from the engine's repetition counts at
 * construction.
 */
namespace MultiUp.Markup
{
    class Page
    {
        LayoutPlaceholder[,] placeholders;

        internal Page()
        {
            placeholders = new LayoutPlaceholder[Engine.HorizontalRepetition, Engine.VerticalRepetition];
        }

        internal LayoutPlaceholder[,] Placeholders
        {
            get { return placeholders; }
        }

        /// <summary>
        /// Fills every still-free cell with a blank, which also marks it as used, and returns how
        /// many cells were filled; the result is 0 if the page was full.
        /// </summary>
        internal int Pad()
        {
            int result = 0;
            for (int y = 0; y < Engine.VerticalRepetition; y++)
                for (int x = 0; x < Engine.HorizontalRepetition; x++)
                {
                    if (placeholders[x, y].IsFree)
                    {
                        placeholders[x,y].IsBlank = true;
                        result++;
                    }
                }
            return result;
        }
    }
}
