using System.Windows;
using SuperTowerDefense.Components;

namespace SuperTowerDefense
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += new StartupEventHandler(this.Application_Startup);
            InitializeComponent();
        }

        /// <summary>
        /// The page's initParams become resources (MainPage reads "un"); "website" points the
        /// game at the site that serves its scores.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            foreach (var param in e.InitParams)
            {
                this.Resources[param.Key] = param.Value;
            }

            if (e.InitParams.ContainsKey("website"))
            {
                Common.WebsiteURL = e.InitParams["website"];
                Common.MusicWebsiteURL = e.InitParams["website"];
            }

            this.RootVisual = new MainPage();
        }
    }
}
