using System;
using System.Windows;

namespace Torritix.RALTARIO
{
    /// <summary>
    /// The main window: the version, the settings, the list of updates with check and install.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            Instance = this;
            InitializeComponent();
        }

        /// <summary>
        /// The program's main window, once made.
        /// </summary>
        public static MainWindow Instance { get; private set; }
    }
}
