/*
 * Defines a player that opens a source Uri into a supplied UserControl, reports success as a bool,
 * and raises state-change events.
 */
using BelnoliaClient;
using System;
using System.Windows.Controls;

namespace LandaBex
{
    public interface IScreenPlayer
    {
        bool Open(Uri source, UserControl playbackControl);

        void Close();

        event NotifyScreenPlayerState ScreenPlayerStateChanged;
    }

    public delegate void NotifyScreenPlayerState(ScreenRecorderState state);

    /// <summary>
    /// Values are bit flags, so Playing | FullScreen is 3; Off is zero and means no flag is set.
    /// </summary>
    [Flags]
    public enum ScreenPlayerState
    {
        Off = 0x0000,
        Playing = 0x0001,
        FullScreen = 0x0002,
    }
}
