/*
 * Models one outbound supervision entry and its groups of values: real-time counts, history counts
 * with durations, and remarks about dialing. Properties marked with SupervisionDataAttribute carry
 * a RawDataIndex, and the item and each value group number their properties separately, each
 * starting from 0. OutboundRemarksValues turns the raw dial remark text into a Running flag and a
 * translated summary. OutboundItem combines its own Running flag with the Running flag of its
 * remarks into ExtendedRunning. It raises a change notice for ExtendedRunning whenever either side
 * reports a Running change, and it raises OutboundSupGroupChanged when SupGroup changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// Holds 21 integer values whose indexes run from 0 to 20 in declaration order, with each index
    /// used once.
    /// </summary>
    public class OutboundRealTimeValues : SupervisionDataCollection
    {
        [SupervisionDataAttribute(RawDataIndex = 0)]
        public int SystemPreprocessing { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 1)]
        public int Closing { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 2)]
        public int Ivr { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 3)]
        public int Waiting { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 4)]
        public int Online { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 5)]
        public int WrapUp { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 6)]
        public int Transfer { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 7)]
        public int Overflowing { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 8)]
        public int Preview { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 9)]
        public int AlertLevel { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 10)]
        public int NumericCustom1 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 11)]
        public int NumericCustom2 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 12)]
        public int NumericCustom3 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 13)]
        public int NumericCustom4 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 14)]
        public int NumericCustom5 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 15)]
        public int NumericCustom6 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 16)]
        public int NumericCustom7 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 17)]
        public int NumericCustom8 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 18)]
        public int NumericCustom9 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 19)]
        public int NumericCustom10 { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 20)]
        public int ActiveTargetedCallbacks { get; internal set; }
    }

    /// <summary>
    /// Indexes run from 0 to 21, and most counts are followed by a TimeSpan at the next index.
    /// OverflowCount (12) and OverflowContact (13) are the only counts without a duration beside
    /// them.
    /// </summary>
    public class OutboundHistoryValues : SupervisionDataCollection
    {
        [SupervisionDataAttribute(RawDataIndex = 0)]
        public int Dialled { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 1)]
        public TimeSpan DialledTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 2)]
        public int EndInSystemProcessing { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 3)]
        public TimeSpan EndInSystemProcessingTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 4)]
        public int EndInIvr { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 5)]
        public TimeSpan EndInIvrTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 6)]
        public int IvrFinish { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 7)]
        public TimeSpan IvrFinishTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 8)]
        public int IvrAbandoned { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 9)]
        public TimeSpan IvrAbandonedTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 10)]
        public int Abandoned { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 11)]
        public TimeSpan AbandonedTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 12)]
        public int OverflowCount { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 13)]
        public int OverflowContact { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 14)]
        public int ToAgent { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 15)]
        public TimeSpan ToAgentTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 16)]
        public int Direct { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 17)]
        public TimeSpan DirectTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 18)]
        public int Waiting { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 19)]
        public TimeSpan WaitingTime { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 20)]
        public int Transfer { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 21)]
        public TimeSpan TransferTime { get; internal set; }
    }

    public class OutboundRemarksValues : SupervisionDataCollection
    {
        /// <summary>
        /// Static, so every remarks instance shares one context for translating each remark
        /// fragment.
        /// </summary>
        public static TranslationContext TranslationContext = new TranslationContext("BelnoliaSupervisionOutbound");
        private string m_DialRemark;

        [SupervisionDataAttribute(RawDataIndex = 0)]
        public string DialRemark
        {
            get { return m_DialRemark; }
            internal set
            {
                m_DialRemark = value;
                // A null remark only clears the field and leaves Running as it was. Any text
                // containing "Paused", which also covers "Paused (by planning)", stops Running,
                // and so does the no-dialing-group note. Any other text, including an empty
                // string, "Up and running" or the limit and congestion notes, sets Running to
                // true.
                if (DialRemark != null)
                {
                    if (DialRemark.Contains("Paused"))
                    {
                        Running = false;
                    }
                    else if (DialRemark.Contains("Not linked to a dialing group (no associated agent?)"))
                    {
                        Running = false;
                    }
                    else
                    {
                        Running = true;
                    }
                }
                // Raised on every assignment, even for null or an unchanged value, because
                // TranslatedDialRemark is derived from DialRemark and has no setter of its own.
                FirePropertyChanged("TranslatedDialRemark");
            }
        }

        /// <summary>
        /// Rebuilt on each read from the current DialRemark. A null remark, or one that matches
        /// none of the known phrases, gives an empty string.
        /// </summary>
        public string TranslatedDialRemark
        {
            get
            {
                var remarks = new List<string>();
                if (DialRemark != null)
                {
                    // The four state phrases exclude each other, and the first match wins. "Paused
                    // (by planning)" must be tested before "Paused", which it contains. For
                    // example, a remark containing both "Paused" and "Abandon rate is the limit"
                    // yields only the translated pause text.
                    if (DialRemark.Contains("Paused (by planning)"))
                    {
                        remarks.Add(TranslationContext.Translate("Paused (by planning)"));
                    }
                    else if (DialRemark.Contains("Paused"))
                    {
                        remarks.Add(TranslationContext.Translate("Paused"));
                    }
                    else if (DialRemark.Contains("Up and running"))
                    {
                        remarks.Add(TranslationContext.Translate("Up and running"));
                    }
                    else if (DialRemark.Contains("Not linked to a dialing group (no associated agent?)"))
                    {
                        remarks.Add(TranslationContext.Translate("Not linked to a dialing group (no associated agent?)"));
                    }
                    else
                    {
                        // Only when no state phrase matches are the limit notes gathered, each one
                        // that is present being added independently in this fixed order.
                        if (DialRemark.Contains("Abandon rate is the limit"))
                        {
                            remarks.Add(TranslationContext.Translate("Abandon rate is the limit"));
                        }
                        // The longer congestion note contains the shorter one, so only one of
                        // the two is kept.
                        if (DialRemark.Contains("Congestion ratio is abnormally high, peventing new dialing"))
                        {
                            remarks.Add(TranslationContext.Translate("Congestion ratio is abnormally high, peventing new dialing"));
                        }
                        else if (DialRemark.Contains("Congestion ratio is abnormally high"))
                        {
                            remarks.Add(TranslationContext.Translate("Congestion ratio is abnormally high"));
                        }
                        if (DialRemark.Contains("Limited by lines restrictions"))
                        {
                            remarks.Add(TranslationContext.Translate("Limited by lines restrictions"));
                        }
                        if (DialRemark.Contains("Limited by the amount of dialable records"))
                        {
                            remarks.Add(TranslationContext.Translate("Limited by the amount of dialable records"));
                        }
                        if (DialRemark.Contains("Max dial per agent is the limit"))
                        {
                            remarks.Add(TranslationContext.Translate("Max dial per agent is the limit"));
                        }
                        if (DialRemark.Contains("More locked calls in progress than locked agents -> cancelling"))
                        {
                            remarks.Add(TranslationContext.Translate("More locked calls in progress than locked agents -> cancelling"));
                        }
                    }
                }
                
               
                     
                // The parts follow check order, not their order in the remark. For example,
                // "Limited by lines restrictions; Abandon rate is the limit" gives the translated
                // abandon note, then the translated lines note, joined by a comma and a space.
                return String.Join(", ", remarks);
            }
        }

        /// <summary>
        /// The two float values name NumericToFloatConverterFactory as their converter, and the
        /// string and int entries name none.
        /// </summary>
        [SupervisionDataAttribute(RawDataIndex = 1, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float ConnectionProbability { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 2, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float CongestionRatio { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 3)]
        public int AlertLevel { get; internal set; }

        /// <summary>
        /// Starts as true, so a new remarks object counts as running until a dial remark sets it
        /// otherwise.
        /// </summary>
        private bool m_Running = true;

        public bool Running
        {
            get { return m_Running; }
            internal set
            {
                // Fires only on an actual change. Repeated remarks that give the same state
                // therefore do not trigger ExtendedRunning notices in OutboundItem.
                if (value != m_Running)
                {
                    m_Running = value;
                    FirePropertyChanged("Running");
                }
            }
        }
    }

    /// <summary>
    /// The attribute names the Description property declared below.
    /// </summary>
    [SupervisionDescriptionPropertyAttribute("Description")]
    public class OutboundItem : SupervisionItem
    {
        [SupervisionDataAttribute(RawDataIndex = 0)]
        public string Id { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 1)]
        public string Description { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 2)]
        public string GroupKey { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 3)]
        public string CampaignId { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 4)]
        public string CampaignName { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 5)]
        public string MediaType { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 6)]
        public int MediaTypeId { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 7)]
        public string PluginId { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 8)]
        public string SupGroup { get; internal set; }
        [SupervisionDataAttribute(RawDataIndex = 9)]
        public string Mode { get; internal set; }
        /// <summary>
        /// Reports the item's own running flag, which is kept separately from Remarks.Running.
        /// ExtendedRunning combines the two.
        /// </summary>
        [SupervisionDataAttribute(RawDataIndex = 10)]
        public bool Running { get; internal set; }


        [SupervisionAutoInitPropertyAttribute]
        public OutboundRealTimeValues RealTime { get; private set; }
        [SupervisionAutoInitPropertyAttribute]
        public OutboundHistoryValues History { get; private set; }
        [SupervisionAutoInitPropertyAttribute]
        public ProductionValues Production { get; private set; }
        [SupervisionAutoInitPropertyAttribute]
        public ProductionValues PeriodProduction { get; private set; }
        [SupervisionAutoInitPropertyAttribute]
        public ContactListInfoValues ContactListInfo { get; private set; }
        [SupervisionAutoInitPropertyAttribute]
        public OutboundRemarksValues Remarks { get; private set; }

        /// <summary>
        /// The constructor subscribes to Remarks, so Remarks must already be non-null when the
        /// constructor body runs, or the subscription throws.
        /// </summary>
        public OutboundItem()
        {
            // Listens to its own notices so that SupGroup and Running changes can be turned into
            // the events below.
            this.PropertyChanged += new PropertyChangedEventHandler(This_PropertyChanged);
            Remarks.PropertyChanged += new PropertyChangedEventHandler(Remarks_PropertyChanged);
        }


        /// <summary>
        /// A change in the remarks' Running flag can change ExtendedRunning, so that property is
        /// announced again for bindings.
        /// </summary>
        void Remarks_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ("Running" == e.PropertyName)
            {
                FirePropertyChanged("ExtendedRunning");
            }
        }

        /// <summary>
        /// True only when both flags are true. For example, if Running is true and the dial remark
        /// contains "Paused", Remarks.Running is false and this returns false.
        /// </summary>
        public bool ExtendedRunning
        {
            get
            {
                return this.Running && Remarks.Running;
            }
        }

        public delegate void OutboundChangedDelegate(OutboundItem item);
        public event OutboundChangedDelegate OutboundSupGroupChanged;

        void This_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised only when handlers are attached and the changed property is SupGroup.
            // Handlers receive the item itself, so they can read the new group from it.
            if (this.OutboundSupGroupChanged != null && ("SupGroup" == e.PropertyName))
            {
                this.OutboundSupGroupChanged(this);
            }

            // Mirrors the Remarks handler, so a change on either side refreshes ExtendedRunning.
            if ("Running" == e.PropertyName)
            {
                FirePropertyChanged("ExtendedRunning");
            }
        }
    }
}
