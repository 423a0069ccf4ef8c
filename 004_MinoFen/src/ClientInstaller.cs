/*
 * Installer hook that the installation utilities pick up through RunInstaller(true). When the
 * install commits, it resolves minoFen.exe in the same folder as this assembly, completes the base
 * commit and then launches that executable.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MinoFen
{
    [RunInstaller(true)]
    public class ClientInstaller : Installer
    {
        private IContainer components;

        public ClientInstaller()
        {
            this.InitializeComponent();
        }

        public override void Commit(IDictionary savedState)
        {

            var clientAppPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "minoFen.exe");
            // Base commit runs before the launch, so the application starts only once the install
            // has been committed.
            base.Commit(savedState);
            Process.Start(clientAppPath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
