/*
 * xUnit tests that drive Form1 end to end. Each test builds a machine description as single-quoted
 * JSON text and hands it to Machine, which lays out the files and serves the SQL instances through
 * sqlserver.py. The test then reads the window's private controls, picks drop-down items or clicks
 * Fix, and checks labels, drop-down items, files on disk and the report text. Start and Home80
 * compose the shared layout, so each test states only what differs, and Home309 adds a second
 * instance. Machine turns off parallel runs, so the tests run one after another.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace invalidDBFixer.Tests
{
    public class FixerTests
    {
        /// <summary>
        /// Paths are relative to Machine.Root. MMUPDATE0 lies in SOSHOME80's own data folder, while
        /// each year's data and log pair sits under the install location given in the uninstall
        /// entries below.
        /// </summary>
        static readonly string[] Files = { "MSSQL10_50.SOSHOME80/MSSQL/DATA/MMUPDATE0.mdf", "MSSQL10_50.SOSHOME80/MSSQL/DATA/MMUPDATE0_log.ldf",
            "Home 2014/Data/SOSHOME2014.mdf", "Home 2014/Data/SOSHOME2014_log.ldf", "Home 2013/Data/SOSHOME2013.mdf", "Home 2013/Data/SOSHOME2013_log.ldf" };

        // every machine has SOSHOME2014 and SOSHOME2013 installed, and MMUPDATE0 in SOSHOME80's data root; instances as given
        static Machine Start(string instances, string readOnly = "", string missing = "")
        {
            // Quotes are single here and become double quotes in Machine. The missing argument
            // drops the one path equal to it, so with the default every file is laid out. readOnly
            // is pasted in raw, so it must already be a comma-separated list of quoted paths.
            return new Machine("{'files': [" + string.Join(", ", Files.Where(f => f != missing).Select(f => "'" + f + "'")) +
                "], 'readonly': [" + readOnly + "], 'uninstall': {" +
                "'SOSHOME2014': {'DisplayName': 'Switched-On Schoolhouse 2014 - Home Edition Database', 'InstallLocation': 'Home 2014'}, " +
                "'SOSHOME2013': {'DisplayName': 'Switched-On Schoolhouse 2013 - Home Edition Database', 'InstallLocation': 'Home 2013'}}, " +
                "'instances': {" + instances + "}}");
        }

        // SOSHOME80 with SOSHOME2014 attached and its login working; settings of the instance and the database added as given
        static string Home80(string instance = "", string database = "")
        {
            // The instance text goes in just before 'databases' and must end with ", ". The
            // database text is appended after the users entry of the same object and must start
            // with ", ", as the callers below do.
            return "'SOSHOME80': {'sa': '<SA_PASSWORD_1>', 'logins': {'SOSHOME14': {'password': '<USER_PASSWORD_1>'}}, " + instance +
                "'databases': {'SOSHOME2014': {'files': ['Home 2014/Data/SOSHOME2014.mdf', 'Home 2014/Data/SOSHOME2014_log.ldf'], " +
                "'users': {'SOSHOME14': {'login': 'SOSHOME14'}}" + database + "}}}";
        }

        /// <summary>
        /// SOSHOME2012 has no files and no uninstall entry, and the Fix-all test expects it to be
        /// reported as okay.
        /// </summary>
        const string Home309 = "'SOSHOME309': {'sa': '<SA_PASSWORD_2>', 'databases': {'SOSHOME2012': {}}}";

        [Fact]
        public void ScanWithoutInstances()
        {
            // Built directly rather than through Start, so this machine also has no files or
            // uninstall entries.
            using (Machine m = new Machine("{'instances': {}}"))
            {
                Assert.Equal("No SQL instances found", m.Text("ddInstances"));
                // Even when nothing is found, the scan must end by enabling the controls, because
                // Machine waits for bFix to become enabled.
                Assert.True(m.Get<Control>("ddInstances").Enabled && m.Get<Control>("bFix").Enabled);
            }
        }

        [Fact]
        public void ScanShowsInstancesDatabasesAndTheirState()
        {
            // The second argument marks the 2014 data file read-only. A null login leaves the user
            // without a login, which the window reports as the login failing.
            using (Machine m = Start(Home80(database: ", 'access': 'SINGLE_USER', 'users': {'SOSHOME14': {'login': null}}"),
                "'Home 2014/Data/SOSHOME2014.mdf'"))
            {
                Assert.Equal(new[] { "SOSHOME80" }, m.Items("ddInstances"));
                Assert.Equal("Running", m.Text("labelServices"));
                Assert.Equal(new[] { "SOSHOME2014", "SOSHOME2013" }, m.Items("ddDataBases"));
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("SINGLE_USER", m.Text("labelUserD"));
                Assert.Equal("Read Only Files Found!", m.Text("labelRead"));
                Assert.Equal("SOSHOME14 LOG IN FAILED", m.Text("labelUser"));
            }
        }

        [Fact]
        public void PickingAnInstanceReadsItAgain()
        {
            using (Machine m = Start(Home80() + ", " + Home309.Replace("'databases'", "'service': 'Stopped', 'databases'")))
            {
                // Picking an instance must rescan. A stopped service lists no databases and clears
                // the online label, and picking SOSHOME80 again brings back its earlier state.
                m.Pick("ddInstances", "SOSHOME309");
                Assert.Equal("Stopped", m.Text("labelServices"));
                Assert.Empty(m.Items("ddDataBases"));
                Assert.Equal("", m.Text("labelOnline"));
                m.Pick("ddInstances", "SOSHOME80");
                Assert.Equal("Running", m.Text("labelServices"));
                Assert.Equal(new[] { "SOSHOME2014", "SOSHOME2013" }, m.Items("ddDataBases"));
                Assert.Equal("ONLINE", m.Text("labelOnline"));
            }
        }

        [Fact]
        public void PickingADatabaseReadsItsStatusAgain()
        {
            using (Machine m = Start(Home80()))
            {
                // SOSHOME2013 is installed and on disk but is not attached to SOSHOME80, and
                // Home80 defines no SOSHOME13 login.
                m.Pick("ddDataBases", "SOSHOME2013");
                Assert.Equal("DATABASE NOT FOUND", m.Text("labelOnline"));
                Assert.Equal("DATABASE NOT FOUND", m.Text("labelUserD"));
                Assert.Equal("SOSHOME13 LOG IN FAILED", m.Text("labelUser"));
            }
        }

        [Fact]
        public void FixOneRecoversTheSelectedSuspectDatabaseOnly()
        {
            using (Machine m = Start(Home80(database: ", 'state': 'SUSPECT', 'damaged': true")))
            {
                Assert.Equal("Not able to open SOSHOME2014", m.Text("labelOnline"));
                // Fix(false) leaves checkBAll cleared, so only the selected database, the first
                // item SOSHOME2014, is handled and the report ends with a single final line. The
                // pick below checks that SOSHOME2013 was left untouched.
                m.Fix(false);
                Assert.Contains("Recovery Worked", m.Report);
                Assert.EndsWith("Final Report:\r\nSOSHOME80\\SOSHOME2014 Status: Was Fixed!\r\n", m.Report);
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("MULTI_USER", m.Text("labelUserD"));
                // Recovery must leave a log file next to the data file.
                Assert.True(File.Exists(Path.Combine(m.Root, "Home 2014/Data/SOSHOME2014_log.ldf")));
                m.Pick("ddDataBases", "SOSHOME2013");
                Assert.Equal("DATABASE NOT FOUND", m.Text("labelOnline"));
            }
        }

        [Fact]
        public void FixAllHandlesEveryInstanceAndDatabase()
        {
            // SQLEXPRESS carries a version the tool rejects, SOSHOME80 starts stopped with its
            // start mode disabled, and SOSHOME309 needs nothing.
            using (Machine m = Start("'SQLEXPRESS': {'sa': 'x', 'version': 'MSSQL12'}, " + Home80("'service': 'Stopped', 'startmode': 'Disabled', ") + ", " + Home309))
            {
                m.Fix(true);
                Assert.Contains("SQLEXPRESS isn't support with this tool", m.Report);
                // The unsupported instance still gets a final line, with fixed text where a
                // database name would be.
                Assert.Contains("SQLEXPRESS\\Unknown sa pw for databases Status: Not Supported or nothing there to fix\r\n", m.Report);
                Assert.Contains("SOSHOME80\\SOSHOME2014 Status: Was Fixed!\r\n", m.Report);
                Assert.Contains("SOSHOME80\\SOSHOME2013 Status: Was Fixed!\r\n", m.Report);
                Assert.Contains("SOSHOME309\\SOSHOME2012 Status: is Okay!\r\n", m.Report);
                // After the fix, SOSHOME80 must be running again, and SOSHOME2013, which was never
                // attached before, must be online with its login working.
                m.Pick("ddInstances", "SOSHOME80");
                Assert.Equal("Running", m.Text("labelServices"));
                m.Pick("ddDataBases", "SOSHOME2013");
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("", m.Text("labelUser"));
            }
        }

        [Fact]
        public void ReadOnlyFilesAreNormalisedWithTheServiceStopped()
        {
            // A system file of the instance and a database file both start read-only. Clearing
            // them is expected to go with stopping the service, which must be running again
            // afterwards.
            using (Machine m = Start(Home80(), "'MSSQL10_50.SOSHOME80/MSSQL/DATA/master.mdf', 'Home 2014/Data/SOSHOME2014.mdf'"))
            {
                m.Fix(false);
                Assert.Contains("Trying to stop the SQL service...", m.Report);
                Assert.Equal("", m.Text("labelRead"));
                Assert.Equal("Running", m.Text("labelServices"));
                Assert.False(new FileInfo(Path.Combine(m.Root, "MSSQL10_50.SOSHOME80/MSSQL/DATA/master.mdf")).IsReadOnly);
                Assert.False(new FileInfo(Path.Combine(m.Root, "Home 2014/Data/SOSHOME2014.mdf")).IsReadOnly);
                Assert.EndsWith("SOSHOME80\\SOSHOME2014 Status: Was Fixed!\r\n", m.Report);
            }
        }

        [Fact]
        public void AServiceWithoutMasterStartsFromTemplateDataAndAttachesEveryDatabase()
        {
            // 'master': false leaves the stopped instance without its master database, and the fix
            // is expected to copy the template data into the data folder.
            using (Machine m = Start(Home80("'service': 'Stopped', 'master': false, ")))
            {
                m.Fix(false);
                Assert.Contains("Fixed SQL by moving the Template data to data", m.Report);
                Assert.True(File.Exists(Path.Combine(m.Root, "MSSQL10_50.SOSHOME80/MSSQL/DATA/master.mdf")));
                Assert.Equal("Running", m.Text("labelServices"));
                // Once the service runs, each installed database found on disk is attached, so
                // both appear in the list and open with working logins.
                Assert.Equal(new[] { "SOSHOME2014", "SOSHOME2013" }, m.Items("ddDataBases"));
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("", m.Text("labelUser"));
                m.Pick("ddDataBases", "SOSHOME2013");
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("", m.Text("labelUser"));
            }
        }

        [Fact]
        public void ADatabaseNotAttachedIsAttachedOrRecoveredWithItsLoginAndUser()
        {
            // The SOSHOME2013 log file is not laid out, so the database has to be attached without
            // it or recovered, and a log file must exist afterwards.
            using (Machine m = Start(Home80(), missing: "Home 2013/Data/SOSHOME2013_log.ldf"))
            {
                m.Pick("ddDataBases", "SOSHOME2013");
                m.Fix(false);
                Assert.Contains("Database: MMUPDATE0 is attached now", m.Report);
                Assert.Contains("Recovery Worked", m.Report);
                Assert.Contains("Recreating the user for MMUPDATE0 worked", m.Report);
                Assert.True(File.Exists(Path.Combine(m.Root, "Home 2013/Data/SOSHOME2013_log.ldf")));
                Assert.Equal("ONLINE", m.Text("labelOnline"));
                Assert.Equal("MULTI_USER", m.Text("labelUserD"));
                Assert.Equal("", m.Text("labelUser"));
                Assert.EndsWith("SOSHOME80\\SOSHOME2013 Status: Was Fixed!\r\n", m.Report);
            }
        }

        [Fact]
        public void ASchoolEditionDatabaseWithABadLogIsRecoveredWithANewLog()
        {
            // The trailing slash matters because the folder is joined to file names by plain
            // concatenation and is also used as the InstallLocation.
            const string Folder = "School 2014/School Edition Data/";
            // A second edition with its own uninstall entry and its own instance, no database
            // attached, and its log file marked damaged, so the fix has to recover the database
            // with a new log.
            using (Machine m = new Machine("{'files': ['" + Folder + "SOSSCHOOL2014.mdf', '" + Folder + "SOSSCHOOL2014_log.ldf'], " +
                "'damaged': ['" + Folder + "SOSSCHOOL2014_log.ldf'], 'uninstall': {'SOSSCHOOL2014': {'DisplayName': " +
                "'Switched-On Schoolhouse® 2014 - School Edition Database', 'InstallLocation': '" + Folder + "'}}, " +
                "'instances': {'SOSSCHOOL80': {'sa': '<SA_PASSWORD_3>'}}}"))
            {
                m.Fix(false);
                Assert.Contains("Recovery Worked", m.Report);
                Assert.EndsWith("SOSSCHOOL80\\SOSSCHOOL2014 Status: Was Fixed!\r\n", m.Report);
            }
        }

        [Fact]
        public void AnOrphanedUserIsRecreated()
        {
            // The user has no login but owns a schema of its own name. The report's recreate
            // message is matched exactly as written, and the user label must still end up empty.
            using (Machine m = Start(Home80(database: ", 'users': {'SOSHOME14': {'login': null, 'schema': 'SOSHOME14'}}")))
            {
                m.Fix(false);
                Assert.Contains("Recreating the user Failed: MMUPDATE0 not found", m.Report);
                Assert.Equal("", m.Text("labelUser"));
                Assert.EndsWith("SOSHOME80\\SOSHOME2014 Status: Was Fixed!\r\n", m.Report);
            }
        }
    }
}
