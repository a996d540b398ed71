using System.IO;
using System.Linq;
using Xunit;

namespace invalidDBFixer.Tests
{
    public class FixerTests
    {
        const string Home = @"
  'files': ['MSSQL10_50.SOSHOME80/MSSQL/Data/MMUPDATE0.mdf', 'MSSQL10_50.SOSHOME80/MSSQL/Data/MMUPDATE0_log.ldf',
            'Home 2014/Data/SOSHOME2014.mdf', 'Home 2014/Data/SOSHOME2014_log.ldf',
            'Home 2013/Data/SOSHOME2013.mdf', 'Home 2013/Data/SOSHOME2013_log.ldf'],
  'uninstall': {
    'SOSHOME2014': {'DisplayName': 'Switched-On Schoolhouse 2014 - Home Edition Database', 'InstallLocation': 'Home 2014'},
    'SOSHOME2013': {'DisplayName': 'Switched-On Schoolhouse 2013 - Home Edition Database', 'InstallLocation': 'Home 2013'}},";

        [Fact]
        public void ScanWithoutInstances()
        {
            using (Machine m = new Machine("{'instances': {}}"))
            {
                Assert.Equal("No SQL instances found", m.Text("ddInstances"));
                Assert.True(m.Get<System.Windows.Forms.Control>("ddInstances").Enabled);
                Assert.True(m.Get<System.Windows.Forms.Control>("bFix").Enabled);
            }
        }

        [Fact]
        public void ScanShowsInstancesDatabasesAndTheirState()
        {
            using (Machine m = new Machine("{" + Home + @"
  'readonly': ['MSSQL10_50.SOSHOME80/MSSQL/Data/MMUPDATE0.mdf'],
  'instances': {'SOSHOME80': {'sa': '<SA_PASSWORD_1>', 'logins': {'SOSHOME14': {'password': '<USER_PASSWORD_1>'}},
    'databases': {'SOSHOME2014': {'access': 'SINGLE_USER', 'users': {'SOSHOME14': {'login': null}}}}}}}"))
            {
                System.Console.WriteLine(m.Report);
                Assert.Equal("Running", m.Text("labelServices"));
                Assert.Equal(new object[] { "SOSHOME2014", "SOSHOME2013" }, m.Get<System.Windows.Forms.ComboBox>("ddDataBases").Items.Cast<object>());
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("SINGLE_USER", m.Text("labelUserD"));
                Assert.Equal("Read Only Files Found!", m.Text("labelRead"));
                Assert.Equal("SOSHOME14 LOG IN FAILED", m.Text("labelUser"));
            }
        }
    }
}
