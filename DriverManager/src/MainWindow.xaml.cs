/*
 * Shows the list of action reports as they arrive and, when the operation ends, a green or red
 * result message and an enabled close button. The window is its own data context, so the XAML
 * binds to ActionReports. Both public methods go through the application dispatcher because their
 * callers run on a worker thread.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DriverManagementLib;

namespace DriverManager
{
    public partial class MainWindow : Window
    {
        public ObservableCollection<ActionReport> ActionReports { get; set; } = new ObservableCollection<ActionReport>();

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void AddActionReport(ActionReport report)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ActionReports.Add(report);
                // Scrolls so the newest report stays visible as the list grows.
                actionReportListBox.ScrollIntoView(report);
            });
        }

        public void EnableCloseButton(bool success)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                closeButton.IsEnabled = true;
                // The close button is enabled only here, so the user can close the window only
                // after the operation has finished.
                resultMessage.Text = success ? "Operation completed successfully!" : "An error occurred during the operation.";
                resultMessage.Foreground = success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
