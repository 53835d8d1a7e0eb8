/*
 * Shows images/splash.png while the application is constructed; Show(true) lets WPF close it
 * automatically.
 */
namespace Axon
{
    using System.Windows;

    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            SplashScreen s = new SplashScreen("images/splash.png");
            s.Show(true);
        }
    }
}
