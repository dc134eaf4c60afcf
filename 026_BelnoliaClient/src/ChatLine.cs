/*
 * Holds one chat message and its metadata for data-bound display, raising PropertyChanged when
 * Message, Hidden or IsLast is set. LineType packs two values: its low eight bits become EventType
 * and the bits above them become Flags, which the FromMe, FromAgent, FromBot, FromAssistant, ToMe
 * and ToAgent properties each test one bit of.
 */
namespace Belnolia.Client {
    using System;
    using System.ComponentModel;
    
    public class ChatLine : INotifyPropertyChanged {
        
        int m_LineType;
        int m_Flags;
        int m_EventType;
        bool m_hidden;
        string m_Message;
        
        public string From { get; internal set; }
        
        public string To { get; internal set; }
        
        public DateTime Time { get; internal set; }
        
        /// <summary>
        /// Unlike Hidden and IsLast, this setter raises the event even when the new text equals the
        /// old one.
        /// </summary>
        public string Message { get {
                return this.m_Message;
            } internal set {
                this.m_Message = value;
                this.OnPropertyChanged("Message");
            } }
        
        public string FileUrl { get; internal set; }
        
        public string FileName { get; internal set; }
        
        public string FileMimeType { get; internal set; }
        
        public bool Hidden { get {
                return this.m_hidden;
            } set {
                if ((this.m_hidden != value)) {
                    this.m_hidden = value;
                    this.OnPropertyChanged("Hidden");
                }
            } }
        
        public bool IsLast { get {
                return this.m_IsLast;
            } set {
                if ((this.m_IsLast != value)) {
                    this.m_IsLast = value;
                    this.OnPropertyChanged("IsLast");
                }
            } }
        
        /// <summary>
        /// Example: a LineType of 773 (0x0305) gives EventType 5 and Flags 3, so FromMe and
        /// FromAgent are both true. Setting LineType raises no change event for EventType, Flags or
        /// the flag properties.
        /// </summary>
        public int LineType { get {
                return this.m_LineType;
            } internal set {
                this.m_LineType = value;
                this.m_EventType = (this.m_LineType & 255);
                this.m_Flags = (this.m_LineType >> 8);
            } }
        
        /// <summary>
        /// The cast does not check that the stored number is a defined ChatEventType member.
        /// </summary>
        public ChatEventType EventType {
            get {
                return ((ChatEventType)(this.m_EventType));
            }
        }
        
        public int Flags {
            get {
                return this.m_Flags;
            }
        }
        
        /// <summary>
        /// Flag bits are 1 FromMe, 2 FromAgent, 4 ToMe, 8 ToAgent, 16 FromBot and 32 FromAssistant,
        /// and one line can carry several at once.
        /// </summary>
        public bool FromMe {
            get {
                return ((this.m_Flags & 1) 
                            != 0);
            }
        }
        
        public bool FromAgent {
            get {
                return ((this.m_Flags & 2) 
                            != 0);
            }
        }
        
        public bool FromBot {
            get {
                return ((this.m_Flags & 16) 
                            != 0);
            }
        }
        
        public bool FromAssistant {
            get {
                return ((this.m_Flags & 32) 
                            != 0);
            }
        }
        
        public bool ToMe {
            get {
                return ((this.m_Flags & 4) 
                            != 0);
            }
        }
        
        public bool ToAgent {
            get {
                return ((this.m_Flags & 8) 
                            != 0);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if ((PropertyChanged != null))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// New lines start marked as the last one, so setting IsLast to true on a fresh line raises
        /// no event.
        /// </summary>
        bool m_IsLast = true;
    }
}
