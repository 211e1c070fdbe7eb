using System.Windows;

namespace BatteryTester_BT1100.Views
{
    /// <summary>
    /// LaunchWindow.xaml 的互動邏輯: opens PageControl and closes itself
    /// </summary>
    public partial class LaunchWindow : Window
    {
        public LaunchWindow()
        {
            InitializeComponent();
        }

        private void onLoadWindow(object sender, RoutedEventArgs e)
        {
            new PageControl().Show();
            this.Close();
        }
    }
}
