/*
 * Holds a layout's index and whether it is blank; both can change after construction, and the
 * constructor always overwrites the -1 default.
 */
using System;

namespace MultiUp.Markup
{
    class Layout
    {
        private bool isBlank;
        private int index = -1;

        internal Layout(int index)
        {
            this.index = index;
        }

        internal int Index
        {
            get { return index; }
            set { index = value; }
        }

        internal bool IsBlank
        {
            get { return isBlank; }
            set { isBlank = value; }
        }
    }
}
