using SbxWizard.Libs.virtualbox;
using System;
using System.IO;

namespace SbxWizard.Tests
{
    /// <summary>
    /// Points the wizard's VBoxManage at the VirtualBox stand-in built beside the tests, with a
    /// VirtualBox home of its own for each test.
    /// </summary>
    public abstract class Host : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "sbx-" + Guid.NewGuid().ToString("N"));
        protected readonly VBoxManage VBox = new VBoxManage(Bin);

        protected Host()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("VBOX_USER_HOME", Home);
        }

        public void Dispose()
        {
            Directory.Delete(Home, true);
        }
    }
}
