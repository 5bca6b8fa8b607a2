using System.Windows;

namespace ImageWatermarkWPF
{
    /// <summary>
    /// Opens MainWindow, whose constructor loads the language, settings and theme.
    /// </summary>
    public partial class App : Application
    {
    }
}
