using System;
using System.Windows;

namespace Torritix.RALTARIO.Views
{
    /// <summary>
    /// Tells that the program supports Torritix and Alienware computers only; closing it ends the
    /// program.
    /// </summary>
    public partial class InvalidSystemManufacturerView : Window
    {
        public InvalidSystemManufacturerView()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
