using System.Collections.Generic;
using System.ComponentModel;

namespace Belnolia.Client
{
    /// <summary>
    /// Structure representing an activity that can be supervised.
    /// </summary>
    public class ActivitySupervision
    {
        public string ActivityId;
        public string Description;
        public string RealTimeData;

        public ActivitySupervision(string activityId)
        {
            this.ActivityId = activityId;
        }
    }

    /// <summary>
    /// List of activities that can be supervised (campaigns and Teams).
    /// </summary>
    public class ActivitySupervisionCollection : System.Collections.ObjectModel.KeyedCollection<string, ActivitySupervision>
    {
        #region KeyedCollection<string,ActivitySupervision> Members

        /// <summary>
        /// Keyed by ActivityId; adding a second item with the same id throws ArgumentException, and
        /// changing ActivityId after adding does not rekey the item.
        /// </summary>
        protected override string GetKeyForItem(ActivitySupervision item)
        {
            return item.ActivityId;
        }

        #endregion
    }
}
