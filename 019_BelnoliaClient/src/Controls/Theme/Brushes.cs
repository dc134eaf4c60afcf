/*
 * Defines the client's theme as one static set of WPF brushes that controls and bindings read
 * through get-only static properties. The static constructor calls Init once, which builds each
 * brush and stores it in a private field. The properties return those stored objects, so every
 * reader of a property shares one instance rather than getting a copy. Some properties share a
 * single brush object because Init assigns one field from another, and two properties return
 * arrays of six gradient brushes. StaticPropertyChanged and NotifyStaticPropertyChanged let
 * bindings learn that a static value was replaced, which Init itself never signals.
 */
using System;
using System.Windows.Media;
using System.ComponentModel;
using Belnolia.Client.Controls;
using System.Windows;
using System.Windows.Resources;

namespace Belnolia.Client.Controls.Theme
{
    /// <summary>
    /// Everything here is static and the class cannot be instantiated; the first access to any
    /// member runs the static constructor, so every field is filled before any property returns.
    /// </summary>
    public static class Brushes
    {
        /// <summary>
        /// Rebuilds the whole theme. Each call creates new brush objects and overwrites the fields,
        /// while the two palette arrays keep their array objects and only have their six slots
        /// replaced. Because it is internal, code in the assembly can run it again; anything
        /// already holding a brush keeps the old object, and nothing here raises
        /// StaticPropertyChanged.
        /// </summary>
        internal static void Init()
        {
            // Color.FromRgb always sets alpha to 255, so every brush built with it is opaque. This
            // orange (255,165,0) is built again as a separate object for
            // AgentWallboardWarningText.
            m_Warning = new SolidColorBrush(Color.FromRgb(255, 165, 0));
            // Alarm, InfoPanelRequireAction and PlanningClosed are all red, but each gets its own
            // SolidColorBrush, so they are distinct objects.
            m_Alarm = new SolidColorBrush(Colors.Red);
            // Both stops match, so this paints a flat colour although it is a gradient.
            // InfoPanelHighlight, BelnoliaButtonForeground and DataGridHeader are built the same
            // way.
            m_HotTrack = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromRgb(74,181,219),0.0),
				new GradientStop(Color.FromRgb(74,181,219),1.0)
			}, new Point(0.5, 0.0), new Point(0.5, 1.0));

            // Grey levels of this family, for comparison when choosing one: Control 224,
            // ControlDark 207, ControlDarkDark 252 (near white), ControlLight 102 and
            // ControlLightLight 0 (black).
            m_Control = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            m_ControlDark = new SolidColorBrush(Color.FromRgb(207, 207, 207));
            m_ControlDarkDark = new SolidColorBrush(Color.FromRgb(252, 252, 252));
            m_ControlLight = new SolidColorBrush(Color.FromRgb(102, 102, 102));
            m_ControlLightLight = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            // Top-to-bottom blue that darkens slightly, from 0,162,219 at the top edge to
            // 0,156,212 at the bottom.
            m_ControlHighlight = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromRgb(0,162,219),0.0),
				new GradientStop(Color.FromRgb(0,156,212),1.0)
			}, new Point(0.5, 0.0), new Point(0.5, 1.0));
            // This single object is also assigned to TabHighlightText, Scrollbar and
            // InfoPanelText, so those properties return the very same brush.
            m_ControlText = new SolidColorBrush(Color.FromRgb(85, 95, 115));
            m_ControlDisabledText = new SolidColorBrush(Color.FromRgb(186, 186, 186));
            m_ControlHighlightText = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            // TabHighlight and TextSelection use the same blue as HotTrack's stops (74,181,219),
            // but each is its own object.
            m_TabHighlight = new SolidColorBrush(Color.FromRgb(74, 181, 219));
            m_TabHighlightText = m_ControlText;
            m_TextSelection = new SolidColorBrush(Color.FromRgb(74, 181, 219));
            // Vertical fade from 245 grey at the top to white at the bottom.
            m_TextBoxBackground = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(245,245,245),0.0),
				new GradientStop(Color.FromRgb(255,255,255),1.0)
			}, new Point(0.5, 0.0), new Point(0.5, 1.0));
            m_Scrollbar = m_ControlText;

            // Sorted by offset, the stops are 0.0 and 0.467 at alpha 38 white, then 0.475 and 1.0
            // at alpha 0. The upper ~47% therefore gets a flat sheen of about 15% white (38/255),
            // with a sharp step to clear over just 0.008 of the height. The start and end points
            // are inset to y 0.042 and 0.971, so the first and last stops pad the thin bands
            // outside them.
            m_ControlShine = new LinearGradientBrush(new GradientStopCollection{ 
					new GradientStop(Color.FromArgb(38,255,255,255),0.0),
					new GradientStop(Color.FromArgb(0,255,255,255),1.0),
					new GradientStop(Color.FromArgb(38,255,255,255),0.467),
					new GradientStop(Color.FromArgb(0,255,255,255),0.475)
			}, new Point(0.5, 0.042), new Point(0.5, 0.971));
            // Uses the same layout as ControlShine. Sorted by offset, black at alpha 76 (about
            // 30%) holds from 0.0 to 0.467, then switches by 0.479 to white at alpha 38, which
            // holds to 1.0. The upper half is darkened and the lower half slightly lightened.
            m_ControlPressed = new LinearGradientBrush(new GradientStopCollection{ 
					 new GradientStop(Color.FromArgb(76,0,0,0),0.0),
					 new GradientStop(Color.FromArgb(38,255,255,255),1.0),
					 new GradientStop(Color.FromArgb(76,0,0,0),0.467),
					 new GradientStop(Color.FromArgb(38,255,255,255),0.479)
			}, new Point(0.5, 0.042), new Point(0.5, 0.971));

            // Both stops are white, so this renders flat white even though the axis runs from the
            // bottom (0,1) to the top (0,0). The same object is later assigned to ContextMenu.
            m_WindowBackground = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(255,255,255),0.1),
				new GradientStop(Color.FromRgb(255,255,255),0.7)
			}, new Point(0.0, 1.0), new Point(0.0, 0.0));

            // Offset 0.5 pads the whole top half with 240 grey; only the lower half brightens,
            // reaching white at the bottom edge.
            m_InfoPanel = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(240,240,240),0.5),
				new GradientStop(Color.FromRgb(255,255,255),1.0)
			}, new Point(0.5, 0.0), new Point(0.5, 1.0));

            // Separate red instance, not the Alarm object.
            m_InfoPanelRequireAction = new SolidColorBrush(Colors.Red);
            m_InfoPanelHighlight = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(74,181,219),0.0),
				new GradientStop(Color.FromRgb(74,181,219),1.0)
			}, new Point(0.5, 0.0), new Point(0.5, 1.0));
            // Same object as ControlText.
            m_InfoPanelText = m_ControlText;

            // The axis runs from bottom to top. Offset 0.1 (white) therefore sits near the bottom
            // and 0.7 (232 grey) at 70% of the height measured from the bottom. The lowest 10% is
            // padded white and the top 30% padded grey.
            m_BelnoliaButtonDropdown = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(255,255,255),0.1),
				new GradientStop(Color.FromRgb(232,232,232),0.7)
			}, new Point(0.0, 1.0), new Point(0.0, 0.0));

            // Top to bottom: transparent is padded down to 20% of the height, fades to white at
            // 50%, and white is padded to the bottom. Opacity 0.2 scales the whole brush, so the
            // strongest point is only 20% white.
            m_BelnoliaButtonGlow  = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Colors.Transparent, 0.2),
				new GradientStop(Colors.White,0.5)
			}, new Point(0.0, 0.0), new Point(0.0, 1.0))
			{ Opacity = 0.2 };

            // These come from WPF's predefined System.Windows.Media.Brushes, written fully
            // qualified because this class is also named Brushes. WPF's predefined brushes are
            // frozen, unlike the brushes built with new in this method.
            m_BelnoliaButtonLight = System.Windows.Media.Brushes.White;
            m_BelnoliaButtonDark = System.Windows.Media.Brushes.Black;
            m_BelnoliaButtonGrip = System.Windows.Media.Brushes.Black;
            // Alpha 64 of 255 is about 25% white laid over whatever is underneath; FocusVisual
            // uses the same ARGB values as a separate object.
            m_BelnoliaButtonHotTrack = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            // Both stops use 85,95,115, the ControlText colour, so it paints like ControlText but
            // is a different object and type.
            m_BelnoliaButtonForeground = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(85,95,115),0.1),
				new GradientStop(Color.FromRgb(85,95,115),1.0)
			}, new Point(0.0, 0.0), new Point(0.0, 1.0));
            // Black at alpha 48, about 19%.
            m_BelnoliaCockpitButtonShadow = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0));
            // Cockpit button colours are all solid. HoverBackground repeats Highlight
            // (136,173,191), and PressedBackground repeats UserSettingsForeground (0,124,168),
            // each as a separate object.
            m_CockpitButtonForeground = new SolidColorBrush(Color.FromRgb(88, 97, 111));
            m_CockpitButtonBackground = new SolidColorBrush(Color.FromRgb(223, 223, 223));
            m_CockpitButtonBorder = new SolidColorBrush(Color.FromRgb(175, 175, 175));
            m_CockpitButtonHighlight = new SolidColorBrush(Color.FromRgb(136, 173, 191));
            m_CockpitButtonDisabled = new SolidColorBrush(Colors.White);
            m_CockpitButtonHoverBackground = new SolidColorBrush(Color.FromRgb(136, 173, 191));
            // 000 is plain decimal zero; C# has no octal literals, so the leading zeros change
            // nothing.
            m_CockpitButtonHoverBorder = new SolidColorBrush(Color.FromRgb(000, 110, 154));
            m_CockpitButtonPressedBackground = new SolidColorBrush(Color.FromRgb(0, 124, 168));
            m_CockpitButtonUserSettingsForeground = new SolidColorBrush(Color.FromRgb(0, 124, 168));
            m_CockpitButtonUserSettingsBackground = new SolidColorBrush(Color.FromRgb(186, 186, 186));
            // A new white brush rather than the predefined System.Windows.Media.Brushes.White.
            m_BelnoliaButtonGlyph = new SolidColorBrush(Colors.White);

            // ContextMenu and WindowBackground now hold the same object.
            m_ContextMenu = m_WindowBackground;
            m_PanelBackground = new SolidColorBrush(Color.FromRgb(237, 237, 237));
            // This object is also assigned to DashboardHeader and GroupBoxHeader, so all three
            // properties return it.
            m_DataGridHeader = new LinearGradientBrush(new GradientStopCollection{ 
				new GradientStop(Color.FromRgb(85,95,115),0.0),
				new GradientStop(Color.FromRgb(85,95,115),1.0)
			}, new Point(0.5, 0.0), new Point(0.5, 1.0));
            // 235 grey; shared as the same object by DashboardHeaderText and GroupBoxHeaderText.
            m_DataGridHeaderText = new SolidColorBrush(Color.FromRgb(235, 235, 235));
            m_DashboardHeader = m_DataGridHeader;
            m_DashboardHeaderText = m_DataGridHeaderText;
            // Near-white with a faint green tint (252,255,253).
            m_GroupBox = new SolidColorBrush(Color.FromRgb(252, 255, 253));
            m_GroupBoxHeader = m_DataGridHeader;
            m_GroupBoxHeaderText = m_DataGridHeaderText;
            m_DataGridRowDetailHeaderText = new SolidColorBrush(Color.FromRgb(237, 243, 255));
            m_DataGridDetail = new SolidColorBrush(Color.FromRgb(28, 132, 172));

            // Colors.Green is 0,128,0, the same colour AgentWallboardText builds with FromRgb, as
            // a separate object.
            m_PlanningClosed = new SolidColorBrush(Colors.Red);
            m_PlanningOpened = new SolidColorBrush(Colors.Green);

            m_GridSplitter = new SolidColorBrush(Color.FromRgb(85, 95, 115));
            m_GridSplitterBorder = new SolidColorBrush(Color.FromRgb(212, 212, 212));

            // Black wallboard background; its text is 0,128,0 green and its warning text the same
            // orange as Warning.
            m_AgentWallboard = new SolidColorBrush(Colors.Black);
            m_AgentWallboardText = new SolidColorBrush(Color.FromRgb(0, 128, 0));
            m_AgentWallboardWarningText = new SolidColorBrush(Color.FromRgb(255, 165, 0));

            // Border and foreground share the 85,95,115 colour of ControlText, each as its own
            // object.
            m_SupChartBackground = new SolidColorBrush(Color.FromRgb(235, 235, 235));
            m_SupChartBorder = new SolidColorBrush(Color.FromRgb(85, 95, 115));
            m_SupChartForeground = new SolidColorBrush(Color.FromRgb(85, 95, 115));
            m_SupChartGridLines = new SolidColorBrush(Color.FromRgb(128, 128, 128));

            // Several agent-state colours repeat contact-state colours as separate objects.
            // Waiting is 250,150,84, Online 180,233,60, Wrapup 255,245,100 and Preview 44,205,242,
            // and Pause equals SupContactOverflowing (248,67,67). Changing the Color of one object
            // leaves its twin unchanged.
            m_SupAgentPause = new SolidColorBrush(Color.FromRgb(248, 67, 67));
            m_SupAgentWaiting = new SolidColorBrush(Color.FromRgb(250, 150, 84));
            m_SupAgentAlerting = new SolidColorBrush(Color.FromRgb(204, 240, 195));
            m_SupAgentOnline = new SolidColorBrush(Color.FromRgb(180, 233, 60));
            m_SupAgentWrapup = new SolidColorBrush(Color.FromRgb(255, 245, 100));
            m_SupAgentPreview = new SolidColorBrush(Color.FromRgb(44, 205, 242));
            m_SupAgentSupervision = new SolidColorBrush(Color.FromRgb(213, 84, 244));

            // Four distinct record-state colours: green, yellow, orange and blue.
            m_SupRecordsNeverDialed = new SolidColorBrush(Color.FromRgb(130, 236, 92));
            m_SupRecordsToRedial = new SolidColorBrush(Color.FromRgb(232, 236, 92));
            m_SupRecordsToCallback = new SolidColorBrush(Color.FromRgb(236, 156, 92));
            m_SupRecordsToNotRedial = new SolidColorBrush(Color.FromRgb(96, 141, 248));

            // HandledNoWait reuses the Online colour and HandledWithWait the Wrapup colour, again
            // as separate objects.
            m_SupContactIvr = new SolidColorBrush(Color.FromRgb(153, 214, 230));
            m_SupContactWaiting = new SolidColorBrush(Color.FromRgb(250, 150, 84));
            m_SupContactOnline = new SolidColorBrush(Color.FromRgb(180, 233, 60));
            m_SupContactWrapup = new SolidColorBrush(Color.FromRgb(255, 245, 100));
            m_SupContactOverflowing = new SolidColorBrush(Color.FromRgb(248, 67, 67));
            m_SupContactDialling = new SolidColorBrush(Color.FromRgb(250, 243, 157));
            m_SupContactPreview = new SolidColorBrush(Color.FromRgb(44, 205, 242));
            m_SupContactHandledNoWait = new SolidColorBrush(Color.FromRgb(180, 233, 60));
            m_SupContactHandledWithWait = new SolidColorBrush(Color.FromRgb(255, 245, 100));
            m_SupContactAbandoned = new SolidColorBrush(Color.FromRgb(255, 0, 0));

            // Building the stop collection from an array gives the same result as the collection
            // initializers above. Top to bottom, white at alpha 64 is padded over the top 10% and
            // fades to clear at the bottom edge.
            m_SupChartVerticalGloss = new LinearGradientBrush(new GradientStopCollection(new GradientStop[]{
				new GradientStop(Color.FromArgb(64,255,255,255), 0.1),
				new GradientStop(Color.FromArgb(0,255,255,255), 1.0)}), new Point(0.0, 0.0), new Point(0.0, 1.0));

            // Despite the property name, this is a linear gradient along the diagonal from the
            // top-left (0,0) to the bottom-right (1,1). White at alpha 128 is padded up to 0.2 and
            // fades to clear at 0.6. At 0.6 the colour switches to transparent black, which
            // darkens to alpha 64 at the bottom-right corner. Both stops at 0.6 have zero alpha,
            // so the switch shows no step.
            m_SupChartRadialGloss = new LinearGradientBrush(new GradientStopCollection(new GradientStop[]{
				new GradientStop(Color.FromArgb(128,255,255,255), 0.2),
				new GradientStop(Color.FromArgb(0,255,255,255), 0.6),
				new GradientStop(Color.FromArgb(0,0,0,0), 0.6),
				new GradientStop(Color.FromArgb(64,0,0,0), 1.0) }), new Point(0.0, 0.0), new Point(1.0, 1.0));

            // The axis runs top to bottom. White at alpha 64 fades to clear at 0.5, where the
            // colour switches to clear black. That black rises to alpha 128 at 0.7 and falls back
            // to clear at 0.75, and the last stop pads everything below 0.75 as transparent. The
            // result is a dark band between 50% and 75% of the height.
            m_SupChartHorizontalGloss = new LinearGradientBrush(new GradientStopCollection(new GradientStop[]{
				new GradientStop(Color.FromArgb(64,255,255,255), 0.0),
				new GradientStop(Color.FromArgb(0,255,255,255), 0.5),
				new GradientStop(Color.FromArgb(0,0,0,0), 0.5), 
				new GradientStop(Color.FromArgb(128,0,0,0), 0.7), 
				new GradientStop(Color.FromArgb(0,0,0,0), 0.75)
				}), new Point(0.0, 0.0), new Point(0.0, 1.0));



            // 0x2e,0x00,0x07 is 46,0,7, a very dark red. The four chart border properties use it,
            // each with its own object.
            m_SupChartVerticalBarBorder = new SolidColorBrush(Color.FromRgb(0x2e, 0x00, 0x07));
            m_SupChartHorizontalBarBorder = new SolidColorBrush(Color.FromRgb(0x2e, 0x00, 0x07));
            m_SupChartBar100Border = new SolidColorBrush(Color.FromRgb(0x2e, 0x00, 0x07));
            m_SupChartPieBorder = new SolidColorBrush(Color.FromRgb(0x2e, 0x00, 0x07));

			// 0x55,0x5F,0x73 is 85,95,115, the ControlText colour. Grip and Border use the same
			// values as separate objects.
			m_SupWidgetLightText = new SolidColorBrush(Color.FromRgb(0x55, 0x5F, 0x73));
			// 0xD6 is 214, a light grey.
			m_SupWidgetDarkText = new SolidColorBrush(Color.FromRgb(0xD6, 0xD6, 0xD6));
			m_SupWidgetGrip = new SolidColorBrush(Color.FromRgb(0x55, 0x5F, 0x73));
			m_SupWidgetBorder = new SolidColorBrush(Color.FromRgb(0x55, 0x5F, 0x73));

			// 0xC5 is 197 grey.
			m_SupWidgetDesignGrid = new SolidColorBrush(Color.FromRgb(0xC5, 0xC5, 0xC5));
            m_SupWidgetBackground = new SolidColorBrush(Color.FromRgb(0xD6, 0xD6, 0xD6));
            // Top to bottom: light blue 224,235,255 fades to 179,185,199 at the middle, and the
            // lower half is padded with that second colour.
            m_SupWidgetShineBackground = new LinearGradientBrush(new GradientStopCollection(new GradientStop[]{
				new GradientStop(Color.FromRgb(224,235,255), 0.0),
				new GradientStop(Color.FromRgb(179,185,199), 0.5)
				}), new Point(0.0, 0.0), new Point(0.0, 1.0));


            // The six palette brushes share one shape along a left-to-right axis: a dark tone at
            // the left edge, a bright tone held from 10% to 20%, then a fade back to the dark tone
            // at the right. For slot 0, green rises from 99 to 249 by x=0.1, holds to 0.2 and
            // falls back to 99 at x=1. Slots 0 to 5 fill the six-element array exactly.
            m_SupWidgetHorizontalPalette[0] = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromArgb(255,0,99,0), 0.0),
				new GradientStop(Color.FromArgb(255,0,249,0), 0.1),
				new GradientStop(Color.FromArgb(255,0,249,0), 0.2),
				new GradientStop(Color.FromArgb(255,0,99,0), 1.0) }, new Point(0.0, 0.0), new Point(1.0, 0.0));

            m_SupWidgetHorizontalPalette[1] = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromArgb(255,99,0,0), 0.0),
				new GradientStop(Color.FromArgb(255,249,0,0), 0.1),
				new GradientStop(Color.FromArgb(255,249,0,0), 0.2),
				new GradientStop(Color.FromArgb(255,99,0,0), 1.0) }, new Point(0.0, 0.0), new Point(1.0, 0.0));

            m_SupWidgetHorizontalPalette[2] = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromArgb(255,0,0,99), 0.0),
				new GradientStop(Color.FromArgb(255,0,0,249), 0.1),
				new GradientStop(Color.FromArgb(255,0,0,249), 0.2),
				new GradientStop(Color.FromArgb(255,0,0,99), 1.0) }, new Point(0.0, 0.0), new Point(1.0, 0.0));

            m_SupWidgetHorizontalPalette[3] = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromArgb(255,99,99,0), 0.0),
				new GradientStop(Color.FromArgb(255,249,249,0), 0.1),
				new GradientStop(Color.FromArgb(255,249,249,0), 0.2),
				new GradientStop(Color.FromArgb(255,99,99,0), 1.0) }, new Point(0.0, 0.0), new Point(1.0, 0.0));

            // Orange peak of 249,128,0 over a dark 99,45,0 edge.
            m_SupWidgetHorizontalPalette[4] = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromArgb(255,99,45,0), 0.0),
				new GradientStop(Color.FromArgb(255,249,128,0), 0.1),
				new GradientStop(Color.FromArgb(255,249,128,0), 0.2),
				new GradientStop(Color.FromArgb(255,99,45,0), 1.0) }, new Point(0.0, 0.0), new Point(1.0, 0.0));

            // This slot fades between pure blue (0,0,249) and 0,128,249 instead of darkening
            // toward 99.
            m_SupWidgetHorizontalPalette[5] = new LinearGradientBrush(new GradientStopCollection{
				new GradientStop(Color.FromArgb(255,0,0,249), 0.0),
				new GradientStop(Color.FromArgb(255,0,128,249), 0.1),
				new GradientStop(Color.FromArgb(255,0,128,249), 0.2),
				new GradientStop(Color.FromArgb(255,0,0,249), 1.0) }, new Point(0.0, 0.0), new Point(1.0, 0.0));



            // All six radial brushes share the same geometry and differ only in the outer colour:
            // black at the point (0.1,0.1) turning into the colour at 0.8 of the box's width and
            // height away. With RelativeToBoundingBox these are fractions of the painted element's
            // box, and Pad fills everything past the radius with the outer colour. For example, at
            // (0.9,0.9) the offsets are 0.8 on each axis, and (0.8/0.8)²+(0.8/0.8)²=2, which
            // exceeds 1, so that corner is solid colour.
            m_SupWidgetRadialPalette[0] = new RadialGradientBrush(new GradientStopCollection { new GradientStop { Color = Colors.Black, Offset = 0.0, }, new GradientStop { Color = Colors.Green, Offset = 1.0, } })
			{
				RadiusX = 0.8,
				RadiusY = 0.8,
				Center = new Point(0.1, 0.1),
				GradientOrigin = new Point(0.1, 0.1),
				MappingMode = BrushMappingMode.RelativeToBoundingBox,
				SpreadMethod = GradientSpreadMethod.Pad,
			};
            m_SupWidgetRadialPalette[1] = new RadialGradientBrush(new GradientStopCollection { new GradientStop { Color = Colors.Black, Offset = 0.0, }, new GradientStop { Color = Colors.Red, Offset = 1.0, } })
			{
				RadiusX = 0.8,
				RadiusY = 0.8,
				Center = new Point(0.1, 0.1),
				GradientOrigin = new Point(0.1, 0.1),
				MappingMode = BrushMappingMode.RelativeToBoundingBox,
				SpreadMethod = GradientSpreadMethod.Pad,
			};
            m_SupWidgetRadialPalette[2] = new RadialGradientBrush(new GradientStopCollection { new GradientStop { Color = Colors.Black, Offset = 0.0, }, new GradientStop { Color = Colors.Blue, Offset = 1.0, } })
			{
				RadiusX = 0.8,
				RadiusY = 0.8,
				Center = new Point(0.1, 0.1),
				GradientOrigin = new Point(0.1, 0.1),
				MappingMode = BrushMappingMode.RelativeToBoundingBox,
				SpreadMethod = GradientSpreadMethod.Pad,
			};
            m_SupWidgetRadialPalette[3] = new RadialGradientBrush(new GradientStopCollection { new GradientStop { Color = Colors.Black, Offset = 0.0, }, new GradientStop { Color = Colors.Yellow, Offset = 1.0, } })
			{
				RadiusX = 0.8,
				RadiusY = 0.8,
				Center = new Point(0.1, 0.1),
				GradientOrigin = new Point(0.1, 0.1),
				MappingMode = BrushMappingMode.RelativeToBoundingBox,
				SpreadMethod = GradientSpreadMethod.Pad,
			};
            m_SupWidgetRadialPalette[4] = new RadialGradientBrush(new GradientStopCollection { new GradientStop { Color = Colors.Black, Offset = 0.0, }, new GradientStop { Color = Colors.Orange, Offset = 1.0, } })
			{
				RadiusX = 0.8,
				RadiusY = 0.8,
				Center = new Point(0.1, 0.1),
				GradientOrigin = new Point(0.1, 0.1),
				MappingMode = BrushMappingMode.RelativeToBoundingBox,
				SpreadMethod = GradientSpreadMethod.Pad,
			};
            m_SupWidgetRadialPalette[5] = new RadialGradientBrush(new GradientStopCollection { new GradientStop { Color = Colors.Black, Offset = 0.0, }, new GradientStop { Color = Colors.Purple, Offset = 1.0, } })
			{
				RadiusX = 0.8,
				RadiusY = 0.8,
				Center = new Point(0.1, 0.1),
				GradientOrigin = new Point(0.1, 0.1),
				MappingMode = BrushMappingMode.RelativeToBoundingBox,
				SpreadMethod = GradientSpreadMethod.Pad,
			};

            // White at alpha 64, about 25%.
            m_FocusVisual = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));

            // 0xF1,0xF2,0xF7 is 241,242,247, a faintly blue near-white.
            m_TooltipBackground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF2, 0xF7));
            m_TooltipText = new SolidColorBrush(Color.FromRgb(85, 95, 115));

            // Black at alpha 71 (about 28%) for the button shadow and 87 (about 34%) for the
            // expand-panel mask. The check box detail's alpha of 255 makes it opaque, the same as
            // FromRgb(0,124,168).
            m_BelnoliaButtonShadow = new SolidColorBrush(Color.FromArgb(71, 0, 0, 0));
            m_BelnoliaExpandPanelMask = new SolidColorBrush(Color.FromArgb(87, 0, 0, 0));
            m_BelnoliaCheckBoxDetail = new SolidColorBrush(Color.FromArgb(255, 0, 124, 168));
        }

        private static Brush m_DataGridDetail;
        /// <summary>
        /// Runs once per application domain, before the first access to any member. Static field
        /// initializers, including the two new Brush[6] arrays declared further down, run before
        /// this body, so Init can write into their slots. If Init throws here, every later access
        /// to the class fails with TypeInitializationException.
        /// </summary>
        static Brushes()
        {
            Init();
        }

        private static Brush m_Warning;
        private static Brush m_Alarm;

        /// <summary>
        /// WPF data binding looks for a public static event with this name and signature to learn
        /// that a static property changed; the sender is null because there is no instance.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
        /// <summary>
        /// Raises StaticPropertyChanged with a null sender and the given name, and does nothing
        /// when no handler is attached. The name is not checked against the properties of this
        /// class.
        /// </summary>
        public static void NotifyStaticPropertyChanged(string propertyName)
        {
            if (StaticPropertyChanged != null)
                StaticPropertyChanged(null, new PropertyChangedEventArgs(propertyName));
        }

        public static Brush DataGridDetail
        {
            get { return m_DataGridDetail; }
        }


        public static Brush Warning
        {
            get { return m_Warning; }
        }

        public static Brush Alarm
        {
            get { return m_Alarm; }
        }

        private static Brush m_HotTrack;
        /// <summary>
        /// Returns the flat-blue gradient built at the start of Init.
        /// </summary>
        public static Brush HotTrack
        {
            get { return m_HotTrack; }
        }

        private static Brush m_Control;
        public static Brush Control
        {
            get { return m_Control; }
        }

        private static Brush m_ControlDarkDark;
        public static Brush ControlDarkDark
        {
            get { return m_ControlDarkDark; }
        }
        private static Brush m_ControlDark;
        public static Brush ControlDark
        {
            get { return m_ControlDark; }
        }
        private static Brush m_ControlLight;
        public static Brush ControlLight
        {
            get { return m_ControlLight; }
        }
        private static Brush m_ControlLightLight;
        public static Brush ControlLightLight
        {
            get { return m_ControlLightLight; }
        }
        private static Brush m_ControlHighlight;
        public static Brush ControlHighlight
        {
            get { return m_ControlHighlight; }
        }
        private static Brush m_ControlText;
        public static Brush ControlText
        {
            get { return m_ControlText; }
        }
        private static Brush m_ControlDisabledText;
        public static Brush ControlDisabledText
        {
            get { return m_ControlDisabledText; }
        }
        private static Brush m_ControlHighlightText;
        public static Brush ControlHighlightText
        {
            get { return m_ControlHighlightText; }
        }

        private static Brush m_TabHighlight;
        public static Brush TabHighlight
        {
            get { return m_TabHighlight; }
        }

        private static Brush m_TabHighlightText;
        /// <summary>
        /// Returns the ControlText object itself.
        /// </summary>
        public static Brush TabHighlightText
        {
            get { return m_TabHighlightText; }
        }

        private static Brush m_TextSelection;
        public static Brush TextSelection
        {
            get { return m_TextSelection; }
        }

        private static Brush m_TextBoxBackground;
        public static Brush TextBoxBackground
        {
            get { return m_TextBoxBackground; }
        }

        private static Brush m_Scrollbar;
        /// <summary>
        /// Returns the ControlText object itself.
        /// </summary>
        public static Brush Scrollbar
        {
            get { return m_Scrollbar; }
        }

        private static Brush m_ControlShine;
        public static Brush ControlShine
        {
            get { return m_ControlShine; }
        }

        private static Brush m_ControlPressed;
        public static Brush ControlPressed
        {
            get { return m_ControlPressed; }
        }


        private static Brush m_WindowBackground;
        public static Brush WindowBackground
        {
            get { return m_WindowBackground; }
        }

        private static Brush m_InfoPanel;
        public static Brush InfoPanel
        {
            get { return m_InfoPanel; }
        }

        private static Brush m_InfoPanelRequireAction;
        public static Brush InfoPanelRequireAction
        {
            get { return m_InfoPanelRequireAction; }
        }

        private static Brush m_InfoPanelText;
        /// <summary>
        /// Returns the ControlText object itself.
        /// </summary>
        public static Brush InfoPanelText
        {
            get { return m_InfoPanelText; }
        }

        private static Brush m_InfoPanelHighlight;
        public static Brush InfoPanelHighlight
        {
            get { return m_InfoPanelHighlight; }
        }

        private static Brush m_BelnoliaButtonDropdown;
        public static Brush BelnoliaButtonDropdown
        {
            get { return m_BelnoliaButtonDropdown; }
        }

        private static Brush m_BelnoliaButtonGlow;
        public static Brush BelnoliaButtonGlow
        {
            get { return m_BelnoliaButtonGlow; }
        }

        private static Brush m_BelnoliaButtonShadow;

        private static Brush m_BelnoliaButtonLight;
        /// <summary>
        /// Returns the predefined white brush from System.Windows.Media, so it cannot be modified.
        /// </summary>
        public static Brush BelnoliaButtonLight
        {
            get { return m_BelnoliaButtonLight; }
        }

        private static Brush m_BelnoliaButtonDark;
        public static Brush BelnoliaButtonDark
        {
            get { return m_BelnoliaButtonDark; }
        }

        private static Brush m_BelnoliaButtonGrip;
        public static Brush BelnoliaButtonGrip
        {
            get { return m_BelnoliaButtonGrip; }
        }

        private static Brush m_BelnoliaButtonHotTrack;
        public static Brush BelnoliaButtonHotTrack
        {
            get { return m_BelnoliaButtonHotTrack; }
        }

        private static Brush m_BelnoliaButtonForeground;
        public static Brush BelnoliaButtonForeground
        {
            get { return m_BelnoliaButtonForeground; }
        }

        private static Brush m_BelnoliaCockpitButtonShadow;
        public static Brush BelnoliaCockpitButtonShadow
        {
            get { return m_BelnoliaCockpitButtonShadow; }
        }

        public static Brush CockpitButtonForeground
        {
            get { return m_CockpitButtonForeground; }
        }

        public static Brush CockpitButtonBackground
        {
            get { return m_CockpitButtonBackground; }
        }

        public static Brush CockpitButtonBorder
        {
            get { return m_CockpitButtonBorder; }
        }

        public static Brush CockpitButtonHighlight
        {
            get { return m_CockpitButtonHighlight; }
        }

        public static Brush CockpitButtonDisabled
        {
            get { return m_CockpitButtonDisabled; }
        }

        public static Brush CockpitButtonHoverBackground
        {
            get { return m_CockpitButtonHoverBackground; }
        }

        public static Brush CockpitButtonHoverBorder
        {
            get { return m_CockpitButtonHoverBorder; }
        }

        public static Brush CockpitButtonPressedBackground
        {
            get { return m_CockpitButtonPressedBackground; }
        }

        public static Brush CockpitButtonUserSettingsForeground
        {
            get { return m_CockpitButtonUserSettingsForeground; }
        }

        public static Brush CockpitButtonUserSettingsBackground
        {
            get { return m_CockpitButtonUserSettingsBackground; }
        }

        /// <summary>
        /// These backing fields appear after the properties that read them; for static fields
        /// without initializers, declaration order has no effect.
        /// </summary>
        private static Brush m_CockpitButtonForeground;
        private static Brush m_CockpitButtonBackground;
        private static Brush m_CockpitButtonBorder;
        private static Brush m_CockpitButtonHighlight;
        private static Brush m_CockpitButtonDisabled;
        private static Brush m_CockpitButtonHoverBackground;
        private static Brush m_CockpitButtonHoverBorder;
        private static Brush m_CockpitButtonPressedBackground;
        private static Brush m_CockpitButtonUserSettingsForeground;
        private static Brush m_CockpitButtonUserSettingsBackground;

        private static Brush m_BelnoliaButtonGlyph;
        public static Brush BelnoliaButtonGlyph
        {
            get { return m_BelnoliaButtonGlyph; }
        }

        private static Brush m_ContextMenu;
        /// <summary>
        /// Returns the WindowBackground object itself.
        /// </summary>
        public static Brush ContextMenu
        {
            get { return m_ContextMenu; }
        }

        private static Brush m_PanelBackground;
        public static Brush PanelBackground
        {
            get { return m_PanelBackground; }
        }

        private static Brush m_DataGridHeader;
        private static Brush m_DataGridHeaderText;
        public static Brush DataGridHeader
        {
            get { return m_DataGridHeader; }
        }

        public static Brush DataGridHeaderText
        {
            get { return m_DataGridHeaderText; }
        }

        private static Brush m_DashboardHeader;
        /// <summary>
        /// Returns the DataGridHeader object itself.
        /// </summary>
        public static Brush DashboardHeader
        {
            get { return m_DashboardHeader; }
        }
        private static Brush m_DashboardHeaderText;
        public static Brush DashboardHeaderText
        {
            get { return m_DashboardHeaderText; }
        }

        private static Brush m_DataGridRowDetailHeaderText;
        public static Brush DataGridRowDetailHeaderText
        {
            get { return m_DataGridRowDetailHeaderText; }
        }

        private static Brush m_GroupBox;
        public static Brush GroupBox
        {
            get { return m_GroupBox; }
        }

        private static Brush m_GroupBoxHeader;
        /// <summary>
        /// Returns the DataGridHeader object itself.
        /// </summary>
        public static Brush GroupBoxHeader
        {
            get { return m_GroupBoxHeader; }
        }

        private static Brush m_GroupBoxHeaderText;
        public static Brush GroupBoxHeaderText
        {
            get { return m_GroupBoxHeaderText; }
        }

        private static Brush m_PlanningClosed;
        public static Brush PlanningClosed
        {
            get { return m_PlanningClosed; }
        }

        private static Brush m_PlanningOpened;
        public static Brush PlanningOpened
        {
            get { return m_PlanningOpened; }
        }

        private static Brush m_GridSplitter;
        public static Brush GridSplitter
        {
            get { return m_GridSplitter; }
        }

        private static Brush m_GridSplitterBorder;
        public static Brush GridSplitterBorder
        {
            get { return m_GridSplitterBorder; }
        }

        private static Brush m_AgentWallboard;
        public static Brush AgentWallboard
        {
            get { return m_AgentWallboard; }
        }

        private static Brush m_AgentWallboardText;
        public static Brush AgentWallboardText
        {
            get { return m_AgentWallboardText; }
        }

        private static Brush m_AgentWallboardWarningText;
        public static Brush AgentWallboardWarningText
        {
            get { return m_AgentWallboardWarningText; }
        }

        private static Brush m_SupChartBackground;
        public static Brush SupChartBackground
        {
            get { return m_SupChartBackground; }
        }

        private static Brush m_SupChartForeground;
        public static Brush SupChartForeground
        {
            get { return m_SupChartForeground; }
        }

        private static Brush m_SupChartBorder;
        public static Brush SupChartBorder
        {
            get { return m_SupChartBorder; }
        }

        private static Brush m_SupChartGridLines;
        public static Brush SupChartGridLines
        {
            get { return m_SupChartGridLines; }
        }

        private static Brush m_SupAgentPause;
        public static Brush SupAgentPause
        {
            get { return m_SupAgentPause; }
        }

        private static Brush m_SupAgentWaiting;
        public static Brush SupAgentWaiting
        {
            get { return m_SupAgentWaiting; }
        }

        private static Brush m_SupAgentAlerting;
        public static Brush SupAgentAlerting
        {
            get { return m_SupAgentAlerting; }
        }

        private static Brush m_SupAgentOnline;
        public static Brush SupAgentOnline
        {
            get { return m_SupAgentOnline; }
        }

        private static Brush m_SupAgentWrapup;
        public static Brush SupAgentWrapup
        {
            get { return m_SupAgentWrapup; }
        }

        private static Brush m_SupAgentPreview;
        public static Brush SupAgentPreview
        {
            get { return m_SupAgentPreview; }
        }

        private static Brush m_SupAgentSupervision;
        public static Brush SupAgentSupervision
        {
            get { return m_SupAgentSupervision; }
        }

        private static Brush m_SupRecordsNeverDialed;
        public static Brush SupRecordsNeverDialed
        {
            get { return m_SupRecordsNeverDialed; }
        }

        private static Brush m_SupRecordsToRedial;
        public static Brush SupRecordsToRedial
        {
            get { return m_SupRecordsToRedial; }
        }

        private static Brush m_SupRecordsToCallback;
        public static Brush SupRecordsToCallback
        {
            get { return m_SupRecordsToCallback; }
        }

        private static Brush m_SupRecordsToNotRedial;
        public static Brush SupRecordsToNotRedial
        {
            get { return m_SupRecordsToNotRedial; }
        }

        private static Brush m_SupContactIvr;
        public static Brush SupContactIvr
        {
            get { return m_SupContactIvr; }
        }

        private static Brush m_SupContactWaiting;
        public static Brush SupContactWaiting
        {
            get { return m_SupContactWaiting; }
        }

        private static Brush m_SupContactOnline;
        public static Brush SupContactOnline
        {
            get { return m_SupContactOnline; }
        }

        private static Brush m_SupContactWrapup;
        public static Brush SupContactWrapup
        {
            get { return m_SupContactWrapup; }
        }

        private static Brush m_SupContactOverflowing;
        public static Brush SupContactOverflowing
        {
            get { return m_SupContactOverflowing; }
        }

        private static Brush m_SupContactDialling;
        public static Brush SupContactDialling
        {
            get { return m_SupContactDialling; }
        }

        private static Brush m_SupContactPreview;
        public static Brush SupContactPreview
        {
            get { return m_SupContactPreview; }
        }

        private static Brush m_SupContactHandledNoWait;
        public static Brush SupContactHandledNoWait
        {
            get { return m_SupContactHandledNoWait; }
        }

        private static Brush m_SupContactHandledWithWait;
        public static Brush SupContactHandledWithWait
        {
            get { return m_SupContactHandledWithWait; }
        }

        private static Brush m_SupContactAbandoned;
        public static Brush SupContactAbandoned
        {
            get { return m_SupContactAbandoned; }
        }

        private static Brush m_SupChartVerticalGloss;
        public static Brush SupChartVerticalGloss
        {
            get { return m_SupChartVerticalGloss; }
        }

        private static Brush m_SupChartRadialGloss;
        /// <summary>
        /// Returns a LinearGradientBrush, typed as Brush.
        /// </summary>
        public static Brush SupChartRadialGloss
        {
            get { return m_SupChartRadialGloss; }
        }

        private static Brush m_SupChartHorizontalGloss;
        public static Brush SupChartHorizontalGloss
        {
            get { return m_SupChartHorizontalGloss; }
        }

        private static Brush m_SupChartVerticalBarBorder;
        public static Brush SupChartVerticalBarBorder
        {
            get { return m_SupChartVerticalBarBorder; }
        }

        private static Brush m_SupChartHorizontalBarBorder;
        public static Brush SupChartHorizontalBarBorder
        {
            get { return m_SupChartHorizontalBarBorder; }
        }

        private static Brush m_SupChartBar100Border;
        public static Brush SupChartBar100Border
        {
            get { return m_SupChartBar100Border; }
        }

        private static Brush m_SupChartPieBorder;
        public static Brush SupChartPieBorder
        {
            get { return m_SupChartPieBorder; }
        }

        private static Brush m_SupWidgetLightText;
        public static Brush SupWidgetLightText
        {
            get { return m_SupWidgetLightText; }
        }

        private static Brush m_SupWidgetDarkText;
        public static Brush SupWidgetDarkText
        {
            get { return m_SupWidgetDarkText; }
        }

        private static Brush m_SupWidgetBorder;
        public static Brush SupWidgetBorder
        {
            get { return m_SupWidgetBorder; }
        }

        private static Brush m_SupWidgetDesignGrid;
        public static Brush SupWidgetDesignGrid
        {
            get { return m_SupWidgetDesignGrid; }
        }


        private static Brush m_SupWidgetGrip;
		public static Brush SupWidgetGrip
		{
			get { return m_SupWidgetGrip; }
		}

		private static Brush m_SupWidgetBackground;
        public static Brush SupWidgetBackground
        {
            get { return m_SupWidgetBackground; }
        }

        private static Brush m_SupWidgetShineBackground;
        public static Brush SupWidgetShineBackground
        {
            get { return m_SupWidgetShineBackground; }
        }

        /// <summary>
        /// Filled by this field initializer before the static constructor body runs; Init only
        /// replaces the elements.
        /// </summary>
        private static Brush[] m_SupWidgetHorizontalPalette = new Brush[6];
        /// <summary>
        /// Returns the array itself, so a caller that writes an element changes it for every other
        /// reader, and indexing outside 0 to 5 throws.
        /// </summary>
        public static Brush[] SupWidgetHorizontalPalette
        {
            get { return m_SupWidgetHorizontalPalette; }
        }

        private static Brush[] m_SupWidgetRadialPalette = new Brush[6];
        /// <summary>
        /// Same sharing rule as SupWidgetHorizontalPalette: one six-slot array shared by all
        /// callers.
        /// </summary>
        public static Brush[] SupWidgetRadialPalette
        {
            get { return m_SupWidgetRadialPalette; }
        }

        private static Brush m_FocusVisual;
        public static Brush FocusVisual
        {
            get { return m_FocusVisual; }
        }

        private static Brush m_TooltipBackground;
        public static Brush TooltipBackground
        {
            get { return m_TooltipBackground; }
        }

        private static Brush m_TooltipText;
        public static Brush TooltipText
        {
            get { return m_TooltipText; }
        }

        /// <summary>
        /// Its backing field is declared earlier, among the BelnoliaButton fields.
        /// </summary>
        public static Brush BelnoliaButtonShadow
        {
            get { return m_BelnoliaButtonShadow; }
        }

        private static Brush m_BelnoliaExpandPanelMask;
        public static Brush BelnoliaExpandPanelMask
        {
            get { return m_BelnoliaExpandPanelMask; }
        }

        private static Brush m_BelnoliaCheckBoxDetail;
        /// <summary>
        /// Opaque 0,124,168 blue, the same colour as the cockpit pressed background.
        /// </summary>
        public static Brush BelnoliaCheckBoxDetail
        {
            get { return m_BelnoliaCheckBoxDetail; }
        }
    }

}
