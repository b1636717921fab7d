/*
 * Pairs a tag string with a value string and gathers such pairs in an ordered list, with no
 * checks.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace PinPad.VX810
{
    public class TLVClass
    {
        public string TAG;
        public string Value;

        public TLVClass(string sTAG, string sValue)
        {
            TAG = sTAG;
            Value = sValue;
        }
    }

    /// <summary>
    /// Adds nothing to List, so duplicate tags and null entries are kept.
    /// </summary>
    public class EMVTagsListClass : List<TLVClass>
    {
        public EMVTagsListClass()
        {

        }
    }
}
