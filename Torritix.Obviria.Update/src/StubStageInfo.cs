/*
 * Describes a stage's duration either directly or as the sum of its items' durations. The two
 * setters keep these consistent by letting whichever is set last win.
 */
using System;
using System.Linq;

namespace Torritix.Obviria.Update
{
    internal sealed class StubItemInfo
    {
        ///////////////////////////////////////////////////////////////////////
        // PROPERTIES /////////////////////////////////////////////////////////

        public string ItemName { get; set; }
        public TimeSpan Duration { get; set; }
    }

    internal sealed class StubStageInfo
    {
        ///////////////////////////////////////////////////////////////////////
        // FIELDS /////////////////////////////////////////////////////////////

        private TimeSpan _Duration;
        private StubItemInfo[] _ItemInfoArray;  

        ///////////////////////////////////////////////////////////////////////
        // PROPERTIES /////////////////////////////////////////////////////////

        public ProgressStage Stage { get; set; }

        public TimeSpan Duration 
        { 
            get { return _Duration; }
            set
            {
                // Setting a duration directly drops any item breakdown, so the array never
                // disagrees with the total.
                _ItemInfoArray = null;
                _Duration = value;
            }
        }

        public StubItemInfo[] ItemInfoArray 
        {
            get { return _ItemInfoArray; }
            set
            {
                // Sums the item durations, for example items of 2 s and 3 s give 5 s; a null array
                // gives zero.
                _Duration = value != null ? value.Aggregate(TimeSpan.Zero, (current, next) => current + next.Duration) : TimeSpan.Zero;
                _ItemInfoArray = value;
            }
        }
    }
}
