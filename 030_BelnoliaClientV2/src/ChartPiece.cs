/*
 * Lets a collection of named, valued, coloured pieces notify bindings when they change.
 * ChartPieces finds a piece by Key and sets its Value. Setting Name, Value or Brush on a
 * ChartPiece raises PropertyChanged for that property, and setting Key does not.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media;

namespace Belnolia.ClientV2
{
    public class ChartPieces : System.Collections.ObjectModel.ObservableCollection<ChartPiece>
    {
        /// <summary>
        /// Updates only the first piece whose Key matches exactly by ordinal string equality. If no
        /// key matches, the call does nothing.
        /// </summary>
        public void UpdateValue(string key, int newValue)
        {
            foreach (var item in this.Items)
            {
                if (item.Key == key)
                {
                    item.Value = newValue;
                    break;
                }
            }
        }
    }

    public class ChartPiece : INotifyPropertyChanged
    {
        private string m_Name;

        public string Name
        {
            get { return m_Name; }
            set
            {
                m_Name = value;
                FirePropertyChanged("Name");
            }
        }

        private string m_Key;
        public string Key
        {
            get { return m_Key; }
            // Key raises no change notice, so bindings to Key do not refresh when it changes.
            set { m_Key = value; }
        }

        private int m_Value;

        public int Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                FirePropertyChanged("Value");
            }
        }

        // Held as object so that the class loads where WPF is absent (Mono); only the Brush
        // accessors need PresentationCore.
        private object m_Brush;

        public Brush Brush
        {
            get { return (Brush)m_Brush; }
            set
            {
                m_Brush = value;
                FirePropertyChanged("Brush");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Any exception thrown by a handler is caught and written to Trace rather than passed to
        /// the setter's caller.
        /// </summary>
        internal void FirePropertyChanged(string name)
        {
            try
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
    }
}
