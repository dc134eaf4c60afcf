/*
 * Hides UI elements whose attached Rights string matches an entry in MainWindow.HiddenElements,
 * checked each time the property changes. A match is an exact string, a pattern ending in "*"
 * compared as a prefix, or a pattern starting with "*" compared as a suffix. A matched element is
 * set to Hidden and kept hidden through an IsVisibleChanged handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Belnolia.Client
{
    public class RightsManagement : UIElement
    {
        #region DEPENDENCY Rights (string) PROPERTY
        public static readonly DependencyProperty RightsProperty =
            DependencyProperty.RegisterAttached("Rights", typeof(string), typeof(RightsManagement), new PropertyMetadata(null, RightsChanged));

        public static void SetRights(UIElement element, string value)
        {
            element.SetValue(RightsProperty, value);
        }

        public static string GetRights(UIElement element)
        {
            return (string)element.GetValue(RightsProperty);
        }

        public static void RightsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            try
            {
                // With no HiddenElements list, nothing is hidden.
                if (MainWindow.HiddenElements == null)
                        return;

                if (obj is UIElement)
                {
                    UIElement element = (UIElement)obj;
                    string rights = GetRights(element);
                    if (rights != null)
                    {
                        foreach(string s in MainWindow.HiddenElements)
                        {
                            // Both wildcard forms drop two characters: "Admin.*" keeps the prefix
                            // "Admin", so "AdminTools" matches; "*.Edit" keeps the suffix "Edit".
                            if (s.Equals(rights) ||
                                (s.EndsWith("*") && rights.StartsWith(s.Substring(0, s.Length-2))) ||
                                (s.StartsWith("*") && rights.EndsWith(s.Substring(2))))
                            {
                                element.Visibility = Visibility.Hidden;
                                // Hidden again whenever it becomes visible, so a later Visibility
                                // change elsewhere does not reveal it.
                                element.IsVisibleChanged += uie_IsVisibleChanged;
                                return;
                            }
                        }
                    }
                }
                
            }
            catch(Exception ex)
            {
                // Failures are only traced, not rethrown.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        private static void uie_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if((bool)e.NewValue)
            {
                (sender as UIElement).Visibility = Visibility.Hidden;
            }
        }
        #endregion DEPENDENCY Rights (string) PROPERTY
    }
}
