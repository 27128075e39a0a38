using System;
using System.IO;
using System.Linq;
using System.Threading;
using HouseClient;
using HouseCommon;
using Microsoft.Win32;
using Xunit;

namespace House.Tests
{
    public class HostTests
    {
        [Fact]
        public void OpensUrlsWithTheRegisteredBrowser()
        {
            string browser = Path.Combine(CityManager.CurrentPath, "browser.sh");
            string opened = Path.Combine(CityManager.CurrentPath, "opened.txt");
            File.Delete(opened);
            // The first key on the way that is missing is created here and removed afterwards;
            // otherwise the command's earlier value is put back.
            string command = @"http\shell\open\command";
            // Walks the key path from the top and picks the first key that is missing, or null
            // when all of them exist.
            string created = new[] { "http", @"http\shell", @"http\shell\open", command }.FirstOrDefault(k => Registry.ClassesRoot.OpenSubKey(k) == null);
            // The old default value is saved only when the command key already existed; otherwise
            // there is nothing to put back.
            object before = created == null ? Registry.ClassesRoot.OpenSubKey(command).GetValue("") : null;
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(command))
            {
                // The command quotes the script path and passes the URL as "%1".
                key.SetValue("", "\"" + browser + "\" \"%1\"");
            }
            try
            {
                HouseGlobal.OpenUrl("http://localhost/house?id=1");
                IEHelper.OpenUrl("http://localhost/house?id=2");
                // Only this overload returns a result, and it reports true on success.
                Assert.True(IEHelper.OpenUrl("http://localhost/house?id=3", true));
                // The browser script runs as a separate process, so the test polls up to 100
                // times, 100 ms apart, about ten seconds, until three lines are written.
                for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 3); i++)
                {
                    Thread.Sleep(100);
                }
                // The lines are sorted because the three launches can finish in any order.
                Assert.Equal(new[] { "http://localhost/house?id=1", "http://localhost/house?id=2", "http://localhost/house?id=3" },
                    File.ReadAllLines(opened).OrderBy(l => l).ToArray());
            }
            finally
            {
                if (created != null)
                {
                    // Deleting the tree from the first created key also removes every key made
                    // under it.
                    Registry.ClassesRoot.DeleteSubKeyTree(created);
                }
                else
                {
                    using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(command, true))
                    {
                        // If the key had no default value before, the new one is removed instead
                        // of set.
                        if (before == null)
                        {
                            key.DeleteValue("");
                        }
                        else
                        {
                            key.SetValue("", before);
                        }
                    }
                }
            }
        }

        [Fact]
        public void PathsLieBesideTheAssembly()
        {
            // The download folder is deleted first, so the assert below shows that reading
            // DownloadDirectory creates it.
            string expected = Path.Combine(Path.GetDirectoryName(typeof(CityManager).Assembly.Location), "TempDownload");
            if (Directory.Exists(expected))
            {
                Directory.Delete(expected, true);
            }
            Assert.Equal(expected, HouseAreaManager.DownloadDirectory);
            Assert.True(Directory.Exists(expected));
            Assert.Equal(Path.Combine(Path.GetDirectoryName(expected), "fktoo"), CityManager.FktongPath);

            // The user is saved and put back at the end, since other tests read
            // HouseGlobal.CurrentUser.
            HouseUserInfo user = HouseGlobal.CurrentUser;
            HouseGlobal.CurrentUser = null;
            // With no user signed in, UserPath falls back to the fktoo folder itself.
            Assert.Equal(CityManager.FktongPath, CityManager.UserPath);
            HouseGlobal.CurrentUser = new HouseUserInfo { UserName = "agent" };
            // A signed-in user gets a subfolder named after their UserName.
            Assert.Equal(Path.Combine(CityManager.FktongPath, "agent"), CityManager.UserPath);
            HouseGlobal.CurrentUser = user;
        }
    }
}
