using System;
using System.Windows;
using EpbSharedLib.SharedClasses;
using MinoFen.Classes;
using MinoFen.Views;
using Ninject;
using SmartHotKey;

namespace MinoFen
{
    /// <summary>
    /// An unregistered machine (no client guid in its config) gets the registration window; a
    /// registered one gets the IOC container, its buttons and hotkeys, the main window and the
    /// update check.
    /// </summary>
    public partial class App : Application
    {
        public ButtonsHelper GlobalButtonsHelper { get; set; }
        public bool TalviZasVisible { get; set; }
        public bool TalviZasHaveFocus { get; set; }
        public HotKey HotKeyController { get; set; }
        public IKernel Container { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ELogger.LogMethodStart();

            ISettings settings = new MachineSettings();
            if (!Guid.TryParse(settings.ClientGuid, out Guid clientGuid))
            {
                ELogger.Log("Machine not registered. Opening registration.");
                MainWindow = new RegistrationWindow();
                MainWindow.Show();
                return;
            }

            var bootstrapper = new IocBootstrapper();
            bootstrapper.Initialize();
            Container = bootstrapper.Container;

            GlobalButtonsHelper = new ButtonsHelper();
            GlobalButtonsHelper.RefreshButtons();

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.Update();
            ELogger.LogMethodEnd();
        }
    }
}
