using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace FENVETIA.UI
{
    /// <summary>
    /// Window-level view state shared with the markup. MainWindow.xaml binds its WindowState to
    /// MainWindowState two-way, so code can maximise or restore the main window through this
    /// object and read back what the user did.
    /// </summary>
    public sealed class ThemeManager : INotifyPropertyChanged
    {
        public static ThemeManager Instance { get; } = new ThemeManager();

        private WindowState _mainWindowState = WindowState.Normal;

        private ThemeManager() { }

        public WindowState MainWindowState
        {
            get => _mainWindowState;
            set
            {
                if (_mainWindowState == value) return;
                _mainWindowState = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
