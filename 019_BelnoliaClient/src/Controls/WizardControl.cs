using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Belnolia.Client.Controls
{
    /// <summary>
    /// Back / Next / Finish bar of a wizard window. The steps are the children of the Grid named
    /// "AddWizard" in the same window (Start first, End last); one is shown at a time, and Finish on
    /// the last step raises WizardFinished.
    /// </summary>
    public class WizardControl : UserControl
    {
        public static readonly RoutedEvent WizardFinishedEvent = EventManager.RegisterRoutedEvent(
            "WizardFinished", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardControl));

        public event RoutedEventHandler WizardFinished
        {
            add { AddHandler(WizardFinishedEvent, value); }
            remove { RemoveHandler(WizardFinishedEvent, value); }
        }

        private readonly Button m_Back = new Button { Content = "< Back", MinWidth = 75, Margin = new Thickness(5) };
        private readonly Button m_Next = new Button { Content = "Next >", MinWidth = 75, Margin = new Thickness(5), IsDefault = true };
        private readonly Button m_Cancel = new Button { Content = "Cancel", MinWidth = 75, Margin = new Thickness(5), IsCancel = true };
        private readonly List<UIElement> m_Steps = new List<UIElement>();
        private int m_Current;

        public WizardControl()
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            bar.Children.Add(m_Back);
            bar.Children.Add(m_Next);
            bar.Children.Add(m_Cancel);
            Content = bar;
            m_Back.Click += (s, e) => Show(m_Current - 1);
            m_Next.Click += Next_Click;
            Loaded += WizardControl_Loaded;
        }

        private void WizardControl_Loaded(object sender, RoutedEventArgs e)
        {
            m_Steps.Clear();
            var wizard = FindName("AddWizard") as Panel;
            if (wizard != null)
            {
                foreach (UIElement step in wizard.Children)
                    m_Steps.Add(step);
            }
            Show(0);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (m_Current >= m_Steps.Count - 1)
                RaiseEvent(new RoutedEventArgs(WizardFinishedEvent, this));
            else
                Show(m_Current + 1);
        }

        private void Show(int index)
        {
            if (index < 0)
                return;
            m_Current = index;
            for (int i = 0; i < m_Steps.Count; i++)
                m_Steps[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            m_Back.IsEnabled = index > 0;
            m_Next.Content = index >= m_Steps.Count - 1 ? "Finish" : "Next >";
        }
    }
}
