using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Belnolia.Client.Controls
{
    /// <summary>
    /// Button that fills its background from the left by RelativeProgression (0..1), e.g. the
    /// time left before an automatic answer; NaN (the default) shows no progress. It is built into
    /// Belnolia.Client because AnswerRejectDialog.xaml maps its namespace without an assembly.
    /// </summary>
    public class ProgressButton : Button
    {
        public static readonly DependencyProperty RelativeProgressionProperty = DependencyProperty.Register(
            "RelativeProgression", typeof(double), typeof(ProgressButton),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

        public double RelativeProgression
        {
            get { return (double)GetValue(RelativeProgressionProperty); }
            set { SetValue(RelativeProgressionProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double progression = RelativeProgression;
            if (progression > 0d)
            {
                double width = ActualWidth * System.Math.Min(progression, 1d);
                drawingContext.DrawRectangle(Theme.Brushes.HotTrack, null, new Rect(0, 0, width, ActualHeight));
            }
        }
    }
}
