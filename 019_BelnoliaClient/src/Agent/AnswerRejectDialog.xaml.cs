/*
 * Shows a modal prompt that records whether the user answers or rejects, and loops an optional
 * ring sound while it is open. The constructor opens the sound before building the window. Loaded
 * starts it, MediaEnded rewinds and replays it, and Closed stops it and drops the player. Closing
 * is refused until a button sets DialogResult or the caller sets CanBeClosed, after which the
 * caller reads Action.
 */
using Belnolia.Client;
using Belnolia.Client.Controls;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Belnolia.Client.Agent
{
    public partial class AnswerRejectDialog : Window
    {
        MediaPlayer mediaPlayer;

        public delegate void CancelAutoAnswerDelegate();
        public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register("MessageText", typeof(string), typeof(AnswerRejectDialog));
        public static readonly DependencyProperty CanAnswerProperty = DependencyProperty.Register("CanAnswer", typeof(bool), typeof(AnswerRejectDialog), new PropertyMetadata(true, new PropertyChangedCallback(CanAnswerChanged)));
        private CancelAutoAnswerDelegate m_CancelAutoAnswer;

        static public void CanAnswerChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
           
        }

        public bool CanAnswer
        {
            get { return (bool)this.GetValue(CanAnswerProperty); }
            set { this.SetValue(CanAnswerProperty, value); }
        }
        public AnswerRejectAction Action { get; set; }
        public bool CanBeClosed { get; set; }

        public string MessageText
        {
            get { return (string)this.GetValue(MessageTextProperty); }
            set { this.SetValue(MessageTextProperty, value); }
        }
        public AnswerRejectDialog(CancelAutoAnswerDelegate cancelAutoAnswer, string ringfile)
        {            
            if(!string.IsNullOrEmpty(ringfile))
            {
                try
                {
                    mediaPlayer = new MediaPlayer();
                    // The ring file path is resolved against the application's base directory, and
                    // any exception while creating or opening the player is swallowed.
                    mediaPlayer.Open(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ringfile)));
                    mediaPlayer.MediaEnded += Media_Ended;
                }
                catch { }
            }

            // Action stays None unless a button sets it, so a dialog that closes only because
            // CanBeClosed is set reports None.
            this.Action = AnswerRejectAction.None;
            this.m_CancelAutoAnswer = cancelAutoAnswer;
            // The flow direction follows the current culture's writing direction and is set before
            // the window's content is built.
            if (CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
            {
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            else
            {
                this.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            }
            this.InitializeComponent();
        }
        private void Answser_Click(object sender, RoutedEventArgs e)
        {
            this.Action = AnswerRejectAction.Answer;
            // Setting DialogResult closes a modal window, and because it now has a value,
            // MySelf_Closing lets the close go ahead.
            this.DialogResult = true;
        }

        private void AnswerButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu opens only while the answer button's progression lies in [0, 1). The
            // negated form also blocks NaN, since every comparison with NaN is false.
            if (!(this.AnswerButton.RelativeProgression >= 0d) || !(this.AnswerButton.RelativeProgression < 1d))
            {
                e.Handled = true;
            }
        }
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.m_CancelAutoAnswer != null)
            {
                // This runs the caller's cancel callback. With no callback, the click does
                // nothing.
                this.m_CancelAutoAnswer();
            }
        }

        private void MySelf_Closing(object sender, CancelEventArgs e)
        {
            // This blocks closes such as the title-bar button while no choice has been made and
            // the caller has not allowed closing.
            if (!this.CanBeClosed
                && !this.DialogResult.HasValue)
            {
                e.Cancel = true;
            }
        }

        private void Reject_Click(object sender, RoutedEventArgs e)
        {
            this.Action = AnswerRejectAction.Reject;
            this.DialogResult = true;
        }

        private void MySelf_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if(mediaPlayer != null)
                    mediaPlayer.Play();
            }
            catch { }
        }

        private void Media_Ended(object sender, EventArgs e)
        {
            try
            {
                if (mediaPlayer != null)
                {
                    // Rewinding to zero before Play makes the ring repeat until the window closes.
                    mediaPlayer.Position = TimeSpan.Zero;
                    mediaPlayer.Play();
                }
            }
            catch { }
        }

        private void MySelf_Closed(object sender, EventArgs e)
        {
            try
            {
                if (mediaPlayer != null)
                {
                    mediaPlayer.Stop();
                    // Clearing the field makes any later Loaded or MediaEnded handler skip
                    // playback.
                    mediaPlayer = null;
                }
            }
            catch { }
        }
    }
}
