using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System;

namespace Belnolia.Client
{
    /// <summary> ShiftWindowOntoScreen logic summary:
    /// 1. Keep the window inside the virtual screen.
    /// 2. Move the window away from any taskbar it overlaps.
    /// </summary>
    public static class ShiftWindowOntoScreenHelper
    {
        public static void ShiftWindowOntoScreen(Window window)
        {
            // Step 0: Keep the window inside the virtual screen
            if (window.Top < SystemParameters.VirtualScreenTop)
            {
                window.Top = SystemParameters.VirtualScreenTop;
            }
            if (window.Left < SystemParameters.VirtualScreenLeft)
            {
                window.Left = SystemParameters.VirtualScreenLeft;
            }
            if (window.Left + window.Width > SystemParameters.VirtualScreenLeft +
                SystemParameters.VirtualScreenWidth)
            {
                // Right-aligns the window with the virtual screen edge; a window wider than the
                // virtual screen ends up left of its left edge.
                window.Left = SystemParameters.VirtualScreenWidth +
                                SystemParameters.VirtualScreenLeft - window.Width;
            }
            if (window.Top + window.Height > SystemParameters.VirtualScreenTop +
                SystemParameters.VirtualScreenHeight)
            {
                // Bottom-aligns the window the same way; a window taller than the virtual screen
                // ends up above its top.
                window.Top = SystemParameters.VirtualScreenHeight +
                                SystemParameters.VirtualScreenTop - window.Height;
            }

            List<Rectangle> taskBarLocations = GetTaskBarLocationPerScreen();
            double scaleX;
            double scaleY;
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                scaleX = graphics.DpiX / 96.0;
                scaleY = graphics.DpiY / 96.0;
            }
            foreach (Rectangle taskbarScreen in taskBarLocations)
            {
                // The window rectangle is scaled to pixels and truncated to whole units to match
                // the screen rectangles, which are in pixels.
                Rectangle windowRectangle = new Rectangle(
                                            (int)(window.Left * scaleX),
                                            (int)(window.Top * scaleY),
                                            (int)(window.Width * scaleX),
                                            (int)(window.Height * scaleY));

                // forces escape in case of a unrepairable window
                int count = 25;

                while (windowRectangle.IntersectsWith(taskbarScreen))
                {
                    count--;
                    if (count == 0)
                    {
                        break;
                    }

                    Rectangle resultant = Rectangle.Intersect(taskbarScreen, windowRectangle);

                    //window width is more than a clean intersection with the taskbar
                    //which means that instead of going outside the screen, we should shove the window up/down
                    //window height in this case is less than the intersection.
                    if (resultant.Width < windowRectangle.Width || taskbarScreen.Contains(windowRectangle))
                    {
                        // Only a taskbar starting at its screen's left edge pushes the window right;
                        // any other position pushes it left by the overlap width.
                        if (taskbarScreen.Left == Screen.FromRectangle(taskbarScreen).Bounds.Left)
                        {
                            window.Left = window.Left + resultant.Width / scaleX;
                        }
                        else
                        {
                            window.Left = window.Left - resultant.Width / scaleX;
                        }
                    }

                    if (resultant.Height < windowRectangle.Height || taskbarScreen.Contains(windowRectangle))
                    {
                        // Only a taskbar starting at its screen's top edge pushes the window down;
                        // any other position pushes it up by the overlap height.
                        if (taskbarScreen.Top == Screen.FromRectangle(taskbarScreen).Bounds.Top)
                        {
                            window.Top = window.Top + resultant.Height / scaleY;
                        }
                        else
                        {
                            window.Top = window.Top - resultant.Height / scaleY;
                        }
                    }

                    windowRectangle = new Rectangle(
                                            (int)(window.Left * scaleX),
                                            (int)(window.Top * scaleY),
                                            (int)(window.Width * scaleX),
                                            (int)(window.Height * scaleY));
                }
            }
        }

        //Store taskbar locations for each screen that has one!
        static List<Rectangle> GetTaskBarLocationPerScreen()
        {
            List<Rectangle> taskBarLocations = new List<Rectangle>();
            foreach (Screen screen in Screen.AllScreens)
            {
                // Only screens whose working area is smaller than their bounds get an entry.
                if (!screen.Bounds.Equals(screen.WorkingArea))
                {
                    Rectangle tempTaskBarRectangle = new Rectangle();

                    //One taskbar per screen is possible, so find out whether taskbar is left, top, right or bottom
                    int screenLeft = Math.Abs(Math.Abs(screen.Bounds.Left) - Math.Abs(screen.WorkingArea.Left));
                    int screenTop = Math.Abs(Math.Abs(screen.Bounds.Top) - Math.Abs(screen.WorkingArea.Top));
                    // Remaining width on the right after the left gap and the working area, e.g.
                    // bounds 1920, left gap 0, working 1860 gives 60.
                    int screenRight = screen.Bounds.Width - screenLeft - screen.WorkingArea.Width;
                    int screenBottom = screen.Bounds.Height - screenTop - screen.WorkingArea.Height;

                    // Only the first nonzero side is used, checked left, right, top, bottom, so a
                    // screen yields one rectangle.
                    if (screenLeft > 0)
                    {
                        tempTaskBarRectangle.X = screen.Bounds.Left;
                        tempTaskBarRectangle.Y = screen.Bounds.Top;
                        tempTaskBarRectangle.Width = screenLeft;
                        tempTaskBarRectangle.Height = screen.Bounds.Height;
                    }
                    else if (screenRight > 0)
                    {
                        tempTaskBarRectangle.X = screen.WorkingArea.Right;
                        tempTaskBarRectangle.Y = screen.Bounds.Top;
                        tempTaskBarRectangle.Width = screenRight;
                        tempTaskBarRectangle.Height = screen.Bounds.Height;
                    }
                    else if (screenTop > 0)
                    {
                        tempTaskBarRectangle.X = screen.WorkingArea.Left;
                        tempTaskBarRectangle.Y = screen.Bounds.Top;
                        tempTaskBarRectangle.Width = screen.WorkingArea.Width;
                        tempTaskBarRectangle.Height = screenTop;
                    }
                    else if (screenBottom > 0)
                    {
                        tempTaskBarRectangle.X = screen.WorkingArea.Left;
                        tempTaskBarRectangle.Y = screen.WorkingArea.Bottom;
                        tempTaskBarRectangle.Width = screen.WorkingArea.Width;
                        tempTaskBarRectangle.Height = screenBottom;
                    }
                    // If no side was positive, an empty rectangle is added.
                    taskBarLocations.Add(tempTaskBarRectangle);
                }
            }
            return taskBarLocations;
        }
    }
}
