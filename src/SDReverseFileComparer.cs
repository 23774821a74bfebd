using System.Collections.Generic;

namespace Encore.MediaController
{
    /// <summary>
    /// Sorts SDCardFile items by FileID, highest first.
    /// </summary>
    internal class SDReverseFileComparer : IComparer<SDCardFile>
    {
        public int Compare(SDCardFile x, SDCardFile y)
        {
            // If either side is null, the two compare as equal rather than throwing.
            if (x == null || y == null)
            {
                return 0;
            }

            if (x.FileID == y.FileID)
            {
                return 0;
            }
            else if (x.FileID > y.FileID)
            {
                // A larger ID sorts earlier: 7 versus 3 gives -1.
                return -1;
            }

            return 1;
        }
    }
}
