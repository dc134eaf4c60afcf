using System.Collections.Generic;
using System.Windows;

namespace Belnolia.Client
{
    /// <summary>
    /// The agent desktop's main window. HiddenElements holds the rights ids of the elements the
    /// signed-on user may not see (exact ids, "prefix.*" or "*.suffix").
    /// </summary>
    public class MainWindow : Window
    {
        public static IEnumerable<string> HiddenElements { get; set; }
    }
}
