/*
 * One grid cell's content: a layout number, a record number and a blank flag.
 */
namespace MultiUp.Markup
{
    struct LayoutPlaceholder
    {
        private int layoutNumber;
        private int recordNumber;
        private bool isBlank;
        /// <summary>
        /// False in a default struct. Any setter sets it, even when writing the default value, so a
        /// cell counts as free only until it is first written.
        /// </summary>
        private bool initialized;

        internal int LayoutNumber
        {
            get { return layoutNumber; }
            set 
            {
                layoutNumber = value;
                initialized = true;
            }
        }

        internal int RecordNumber
        {
            get { return recordNumber; }
            set 
            {
                recordNumber = value;
                initialized = true;
            }
        }

        internal bool IsBlank
        {
            get { return isBlank; }
            set 
            {
                isBlank = value;
                initialized = true;
            }
        }

        internal bool IsFree
        {
            get { return !initialized; }
        }
    }
}
