/*
 * Main menu page: each button handler builds a new page and navigates the hosting frame to it,
 * showing a Spanish error message if building or navigating throws; gfOut shuts the whole
 * application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace appDC
{
    public partial class Page_Principal : Page
    {
        public Page_Principal()
        {
            InitializeComponent();
        }

        private void buPreDisplay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Page_PreDisplay page_PreDisplay = new Page_PreDisplay();
                // NavigationService is null when the page is not hosted by a navigation host, so
                // the call then throws and the message box appears.
                NavigationService.Navigate(page_PreDisplay);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR. Abriendo la revisión de documentos. " + ex.Message);
            }
        }

        private void buConfigMetadata_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Page_ConfigMetadata page_ConfigMetadata = new Page_ConfigMetadata();
                NavigationService.Navigate(page_ConfigMetadata);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR. Abriendo la metadata de referencia. " + ex.Message);
            }
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
