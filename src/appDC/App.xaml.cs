using System.Configuration;
using System.Windows;

namespace appDC
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Valores de sesión que leen las páginas, tomados de appSettings (App.config)
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (key.StartsWith("acp"))
                {
                    Application.Current.Properties[key] = ConfigurationManager.AppSettings[key];
                }
            }
        }
    }
}
