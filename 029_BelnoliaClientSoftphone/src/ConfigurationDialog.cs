/*
 * A modal WPF window in which the user picks the softphone's output and input devices and sets
 * their levels, with each change written straight to AudioEndpointControl. The caller sets
 * AudioEndpointControl and the two device lists before showing it. On Loaded the boxes and sliders
 * take the current values, and only then are the change handlers attached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using ZDK_NET;

namespace Belnolia.Client.Softphone
{
	/// <summary>
	/// Audio settings of the softphone: output and input device and their levels. Changes apply at once to
	/// the audio controls; the caller keeps them on OK and reverts them otherwise.
	/// </summary>
	public class ConfigurationDialog : Window
	{
		private static Belnolia.TranslationContext m_TranslationContext = new TranslationContext("TaltaNo");
		private static String Translate(string text) { return m_TranslationContext.Translate(text); }

		private readonly ComboBox m_OutputDevice = new ComboBox();
		private readonly ComboBox m_InputDevice = new ComboBox();
		/// <summary>
		/// Slider values run from 0 to 1 and go unchanged to OutputLevel and MicLevel.
		/// </summary>
		private readonly Slider m_OutputLevel = new Slider { Minimum = 0, Maximum = 1 };
		private readonly Slider m_InputLevel = new Slider { Minimum = 0, Maximum = 1 };

		public AudioEndpointControl AudioEndpointControl { get; set; }
		public double MinOutputLevel { get; set; }
		public double MinInputLevel { get; set; }
		/// <summary>
		/// Item1 is the device name: it serves as the selected value and is looked up with
		/// GetDeviceByName. Item2 is the text shown.
		/// </summary>
		public List<Tuple<string, string>> OutputDevices { get; set; }
		public List<Tuple<string, string>> InputDevices { get; set; }

		public ConfigurationDialog()
		{
			Title = Translate("Audio settings");
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;

			StackPanel panel = new StackPanel { Margin = new Thickness(10), MinWidth = 300 };
			panel.Children.Add(new Label { Content = Translate("Output device") });
			panel.Children.Add(m_OutputDevice);
			panel.Children.Add(new Label { Content = Translate("Output level") });
			panel.Children.Add(m_OutputLevel);
			panel.Children.Add(new Label { Content = Translate("Input device") });
			panel.Children.Add(m_InputDevice);
			panel.Children.Add(new Label { Content = Translate("Microphone level") });
			panel.Children.Add(m_InputLevel);

			Button ok = new Button { Content = Translate("OK"), IsDefault = true, Width = 80, Margin = new Thickness(0, 10, 10, 0) };
			Button cancel = new Button { Content = Translate("Cancel"), IsCancel = true, Width = 80, Margin = new Thickness(0, 10, 0, 0) };
			// Setting DialogResult closes the window with true; Cancel, being IsCancel, closes it
			// with false when shown with ShowDialog.
			ok.Click += (s, e) => DialogResult = true;
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			panel.Children.Add(buttons);
			Content = panel;

			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// AudioEndpointControl must be set by now, as it is used here without a null check.
			Fill(m_OutputDevice, OutputDevices, AudioEndpointControl.GetCurrentOutputDevice());
			Fill(m_InputDevice, InputDevices, AudioEndpointControl.GetCurrentInputDevice());
			m_OutputLevel.Value = AudioEndpointControl.OutputLevel;
			m_InputLevel.Value = AudioEndpointControl.MicLevel;

			// The handlers are attached after the initial values are set, so filling the controls
			// does not write the current devices and levels back.
			m_OutputDevice.SelectionChanged += (s, a) => AudioEndpointControl.SetCurrentOutputDevice(AudioEndpointControl.GetDeviceByName((string)m_OutputDevice.SelectedValue));
			m_InputDevice.SelectionChanged += (s, a) => AudioEndpointControl.SetCurrentInputDevice(AudioEndpointControl.GetDeviceByName((string)m_InputDevice.SelectedValue));
			m_OutputLevel.ValueChanged += (s, a) => AudioEndpointControl.OutputLevel = a.NewValue;
			m_InputLevel.ValueChanged += (s, a) => AudioEndpointControl.MicLevel = a.NewValue;
		}

		private static void Fill(ComboBox box, List<Tuple<string, string>> devices, AudioDevice current)
		{
			box.DisplayMemberPath = "Item2";
			box.SelectedValuePath = "Item1";
			box.ItemsSource = devices;
			// With no current device nothing is selected; a name missing from the list likewise
			// leaves the box without a selection.
			if (current != null)
				box.SelectedValue = current.Name;
		}
	}
}
