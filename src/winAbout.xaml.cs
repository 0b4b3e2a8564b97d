/*
 * Shows an about dialog that writes "Ver. " plus EnVar.AppVersion into a label when the window
 * loads, and closes on the button click.
 */
using System.Windows;
using VelsaNor.Classes;

namespace VelsaNor
{
    /// <summary>
    /// Interaction logic for winAbout.xaml
    /// </summary>
    public partial class winAbout : Window
    {
        public winAbout()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblVersion.Content = "Ver. " + EnVar.AppVersion;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
