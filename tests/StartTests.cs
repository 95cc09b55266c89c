using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SqlBuilder.Forms;
using Xunit;

namespace SqlBuilder.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheMainWindowAndRegistersTheFileTypes()
        {
            Ui.ResetRegistry();
            Ui.Run(() =>
            {
                var f = new frmMain();
                f.Show();
                Ui.Pump(500);
                Assert.Equal(" SqlBuilder version 5.4", f.Text);
                Assert.NotNull(Ui.Get(f, "cmbWorkDir"));
                Assert.NotNull(Ui.Get(f, "mi_UpdateCheck"));
                f.Dispose();
            });
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.tabl"))
                Assert.Equal("SqlBuilder.Editor", key.GetValue(""));
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SqlBuilder.url")));
        }
    }
}
