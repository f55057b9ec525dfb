using System.Windows;
using System.Windows.Controls;


using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
namespace appDC
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only loads the window defined in the XAML; no other setup happens here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }        
    }
}
