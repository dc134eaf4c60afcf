/*
 * Defines a recorder that opens for a contact into a script control and returns a Uri, then is
 * told of recording and contact-state changes and raises recorder-state events.
 */
using System;
using BelnoliaClient;
using System.Windows.Controls;

namespace LandaBex
{
    public interface IScreenRecorder
    {
        Uri Open(IContactInfo contactInfo, UserControl scriptControl);

        /// <summary>
        /// fileIndex is nullable, so a recording can start without an index.
        /// </summary>
        void RecordingStarted(string fileBaseName, int? fileIndex);

        void RecordingSuspended();

        void RecordingForbidden();

        void RecordingStopped();

        void ContactStateChanged(RecordingContactState contactState);

        void Close();

        event NotifyScreenRecorderState ScreenRecorderStateChanged;
    }

    public delegate void NotifyScreenRecorderState(ScreenRecorderState state);

    /// <summary>
    /// Connected | Visible is 3; Disconnected is zero, meaning neither flag is set.
    /// </summary>
    [Flags]
    public enum RecordingContactState
    {
        Disconnected   = 0x0000,
        Connected      = 0x0001,
        Visible        = 0x0002,
    }

    [Flags]
    public enum ScreenRecorderState
    {
        Off = 0x0000,
        Recording = 0x0001,
        FullScreen = 0x0002,
    }
}
