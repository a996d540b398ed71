/*
 * A Windows Forms tool that finds local SQL Server named instances in the registry, matches them
 * to installed application databases listed under the Windows uninstall key, and shows whether
 * each instance's service is running, whether the selected database is online and multi-user,
 * whether its files are compressed or read-only, and whether its application login works. Two
 * BackgroundWorkers carry the slow parts: one lists the instances at load time, and the other runs
 * the check-and-repair pass when the fix button is pressed. The repair pass can stop and start the
 * service, uncompress folders, reattach or emergency-repair databases and recreate logins. Status
 * labels double as shared state: their text is set by the status methods and then read back by the
 * repair methods to choose what to do. The workers reach the controls through OnForm. The array
 * SOSDataInfo, filled once at startup, links each instance's position in the list to its database
 * folders and credentials.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using System.Security.Cryptography;

namespace invalidDBFixer
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Chooses between the 32-bit registry view under Wow6432Node and the plain path when
        /// reading the SQL Server, instance and uninstall keys.
        /// </summary>
        bool Is64Bit = Environment.Is64BitOperatingSystem;
        /// <summary>
        /// Holds the sa password of the current instance. It is set only by getPassword, and the
        /// value "invalid" marks an instance with no known password. Every query method checks that
        /// value before it connects.
        /// </summary>
        string password = "";
        /// <summary>
        /// The instance name now in use. getInstanceService copies it from the instance box, and
        /// every connection string, service name and registry lookup is built from it.
        /// </summary>
        string SQLInstance;
        /// <summary>
        /// Indexed as [instance position in ddInstances, slot, field]. Slot 0 holds only the
        /// instance name, in field 0. Slots 1 to 4 hold one installed database each, with field 0
        /// as the database name, 1 as the install folder, 2 as the login name and 3 as its
        /// password. An unused slot stays null, so there is room for 8 instances with 4 databases
        /// each.
        /// </summary>
        string[,,] SOSDataInfo = new string[8, 5, 4];
        /// <summary>
        /// Set by bFix_Click and read by the fixer worker and its completion handler. It puts the
        /// user's choice back after the worker has moved through other selections.
        /// </summary>
        int rememberInstance;
        /// <summary>
        /// Holds the database index chosen before a fix run. The value 100 means the database list
        /// was empty, and the restore steps then skip reselecting.
        /// </summary>
        int rememberDataBase;

        public Form1()
        {
            InitializeComponent();
        }

        //the workers read and change the window's controls through these, on the thread that made them (the text box's)
        private T OnForm<T>(Func<T> access)
        {
            // Control.Invoke returns object, so the result is cast back to T. For example,
            // OnForm(() => ddInstances.SelectedIndex) runs on the UI thread and the boxed int is
            // unboxed here. When it is called on the UI thread itself, the delegate runs directly.
            return rtbOut.InvokeRequired ? (T)rtbOut.Invoke(access) : access();
        }

        /// <summary>
        /// This overload has no return value. The worker uses it for assignments and for calling
        /// the status methods, which touch several controls at once.
        /// </summary>
        private void OnForm(MethodInvoker access)
        {
            // Invoke blocks until the UI thread has run the delegate. A worker's steps therefore
            // happen in order relative to its own control updates.
            if (rtbOut.InvokeRequired) rtbOut.Invoke(access); else access();
        }

        /// <summary>
        /// Starts the instance scan at once and then wires the remaining handlers. The worker's
        /// first Invoke waits until this method returns and the UI thread is free, so the combo box
        /// and button handlers are attached before the worker can set any selection.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            //Please wait do stuff thread
            bgwSQLCheck.DoWork += new DoWorkEventHandler(bgwSQLCheck_DoWork);
            // Once the scan is done, the completion handler turns on the controls that the
            // designer created disabled.
            bgwSQLCheck.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwSQLCheck_RunWorkerCompleted);
            // From here the instance scan runs off the UI thread while Load finishes.
            bgwSQLCheck.RunWorkerAsync(); //start the worker
            
            ddInstances.SelectedIndexChanged += new EventHandler(ddInstances_SelectedIndexChanged);
            ddDataBases.SelectedIndexChanged += new EventHandler(ddDataBases_SelectedIndexChanged);
            bFix.Click += new EventHandler(bFix_Click);
            // The three problem labels are red so that any text they get stands out as a warning.
            // They stay empty while no problem is found.
            labelComp.ForeColor = Color.Red;
            labelRead.ForeColor = Color.Red;
            labelUser.ForeColor = Color.Red;
            // The fixer worker is wired here but is started only from bFix_Click.
            bgwSOSCheckerFixer.DoWork += new DoWorkEventHandler(bgwSOSCheckerFixer_DoWork);
            bgwSOSCheckerFixer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwSOSCheckerFixer_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs on the UI thread after the scan. It enables the fix button, both lists and the
        /// check box, and stops the marquee that the scan started.
        /// </summary>
        private void bgwSQLCheck_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bFix.Enabled = true;
            ddDataBases.Enabled = true;
            ddInstances.Enabled = true;
            checkBAll.Enabled = true;
            Cursor = Cursors.Default;
            // The marquee speed is set to 0 and the style to Continuous, which leaves an empty,
            // still bar.
            progressBar1.MarqueeAnimationSpeed = 0;
            progressBar1.Style = ProgressBarStyle.Continuous;
        }

        /// <summary>
        /// Fills the instance list from the registry. If it found any instance, it runs the startup
        /// chain in order: service status, installed databases, database list, then database
        /// status. Each step needs what the step before it set: SQLInstance and the service label,
        /// then SOSDataInfo, then a selected database.
        /// </summary>
        private void bgwSQLCheck_DoWork(object sender, DoWorkEventArgs e)
        {
            OnForm(() => Cursor = Cursors.WaitCursor);
            OnForm(() => progressBar1.MarqueeAnimationSpeed = 19);
            rtbOut.AppendText("Loading... Please wait.", Color.Black, 16);
            try
            {
                // Under the "Instance Names" key, each subkey holds value names that are instance
                // names. The loops below add every value name to the list.
                RegistryKey key;
                if (Is64Bit == true)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\Instance Names");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names");
                }

                // When SQL Server is not installed, OpenSubKey returns null and this call throws a
                // NullReferenceException. The catch below hides that error, and the empty list
                // then leads to the placeholder entries.
                foreach (var skName in key.GetSubKeyNames())
                {
                    RegistryKey sk = key.OpenSubKey(skName);

                    foreach (var skValueName in sk.GetValueNames())
                    {
                        OnForm(() => ddInstances.Items.Add(skValueName));
                    }
                }
                // Clears the "Loading..." text written at the start of the scan.
                OnForm(rtbOut.Clear);
            }
            catch (Exception r)
            {
                OnForm(rtbOut.Clear);
                // Any exception other than a null reference is shown to the user. The
                // null-reference case only means that no SQL Server key exists.
                if (!r.Message.Contains("Object reference not set to an instance of an object"))
                {
                    rtbOut.AppendText("Error getting SQL from Windows Registry: " + r + "\r\n", Color.Red, 12);
                }
            }
            if (ddInstances.Items.Count != 0)
            {
                // Setting the index from code doesn't run the status refresh, because the combo
                // box handler returns early when the box is not focused. The worker therefore runs
                // the chain itself.
                OnForm(() => ddInstances.SelectedIndex = 0);
                OnForm(getInstanceService);
                // Called without OnForm. It reads the instance list and the registry and writes
                // only to SOSDataInfo, apart from logging.
                FindInstalledSOS();
                OnForm(getDatabases);
                OnForm(getDataStatus);
            }
            else
            {
                // These placeholder texts are literals. SOSCheckerFixer and getDataStatus later
                // compare the selected items against the same literals to tell that nothing was
                // found.
                OnForm(() => ddInstances.Items.Add("No SQL instances found"));
                OnForm(() => ddInstances.SelectedIndex = 0);
                OnForm(() => ddDataBases.Items.Add("No databases found"));
                OnForm(() => ddDataBases.SelectedIndex = 0);
            }
        }

        /// <summary>
        /// Runs only when the user changes the instance, since selections made by code happen while
        /// the box lacks focus. It then reruns the same three-step refresh in the same order as the
        /// startup scan.
        /// </summary>
        private void ddInstances_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            if (cb.Focused == false)
            {
                return;
            }
            rtbOut.Clear();
            if (cb.Items.Count != 0)
            {
                getInstanceService();
                getDatabases();
                getDataStatus();
            }
        }

        /// <summary>
        /// A database change keeps the instance and the service label, so only the database status
        /// and file checks are run again.
        /// </summary>
        private void ddDataBases_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            if (cb.Focused == false)
            {
                return;
            }
            rtbOut.Clear();
            if (ddInstances.Items.Count != 0)
            {
                getDataStatus();
            }
        }

        /// <summary>
        /// Maps the current SQLInstance to its sa password. Several instance names share one
        /// password, and any name not listed gets "invalid", which later code treats as an
        /// unsupported instance. It must run after SQLInstance has been set, which is why each
        /// method that connects calls it first.
        /// </summary>
        private void getPassword()
        {
            switch (SQLInstance)
            {
                case "SOSHOME80":
                    password = "<SA_PASSWORD_1>";
                    break;
                case "SOSHOME309":
                    password = "<SA_PASSWORD_2>";
                    break;
                case "SOSSCHOOL80":
                    password = "<SA_PASSWORD_3>";
                    break;
                case "SOSSTUDENTSYNC80":
                    password = "<SA_PASSWORD_3>";
                    break;
                case "SOSTEACHERSYNC80":
                    password = "<SA_PASSWORD_3>";
                    break;
                case "SOSSCHOOL50":
                    password = "<SA_PASSWORD_4>";
                    break;
                case "SOSSTUDENTSYNC50":
                    password = "<SA_PASSWORD_4>";
                    break;
                case "SOSTEACHERSYNC50":
                    password = "<SA_PASSWORD_4>";
                    break;
                default:
                    password = "invalid";
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the database list for the current instance. It reads the attached databases
        /// from sys.databases as sa, then appends any database from SOSDataInfo that is installed
        /// but not attached. It works only when the service label reads "Running" and the password
        /// is known. Otherwise the list is left empty, or it gets a placeholder when the password
        /// is unknown.
        /// </summary>
        private void getDatabases()
        {
            getPassword();
            ddDataBases.Items.Clear();
            try
            {
                // The service label text set by getInstanceService decides whether a connection is
                // tried at all. This avoids waiting for a connection timeout against a stopped
                // service.
                if (labelServices.Text == "Running" && password != "invalid")
                {
                    //get list of databases from SQL and add it to the combobox
                    String DB;
                    string myConnection = "server=localhost\\" + SQLInstance + ";uid=sa;pwd=" + password + ";";
                    using (SqlConnection myConn = new SqlConnection(myConnection))
                    {
                        // ClearPool drops the pooled connections for this connection string, so
                        // Open makes a new physical connection instead of reusing one that may
                        // date from before a service stop or start.
                        SqlConnection.ClearPool(myConn);
                        myConn.Open();
                        using (SqlCommand oCmd = new SqlCommand("SELECT name from sys.databases", myConn))
                        using (var oReader = oCmd.ExecuteReader())
                        {
                            while (oReader.Read())
                            {
                                // System databases and MMUPDATE0 are left out, so only application
                                // databases can be chosen and checked.
                                String[] IGNORABLE_DBS = { "master", "tempdb", "model", "msdb", "MMUPDATE0" };
                                if (!IGNORABLE_DBS.Contains(oReader[0] + ""))
                                {
                                    DB = oReader[0] + "";
                                    // Names are upper-cased because the SOSDataInfo matching below
                                    // and the Contains checks in callImCompressed and
                                    // callDeCompress compare against upper-case names.
                                    DB = DB.ToUpper();//just incase the database had any lowercase 
                                    ddDataBases.Items.Add(DB);
                                }
                            }
                        } // reader closed and disposed up here
                            //This is to add installed SOS databases that are/were not attached to SQL
                            try
                            {
                                // The instance's list position is the first index of SOSDataInfo,
                                // because FindInstalledSOS filled it by the same positions.
                                int ifound = ddInstances.SelectedIndex;
                                bool found = false;
                                for (int i = 1; i < 5; i++)
                                {
                                    if (SOSDataInfo[ifound, i, 0] != null)
                                    {
                                        for (int j = 0; j < ddDataBases.Items.Count; j++)
                                        {
                                            string item = Convert.ToString(ddDataBases.Items[j]);
                                            // A registered name counts as already listed if it
                                            // contains a listed name as a substring. For example,
                                            // a listed "SOSHOME2014" matches the registered
                                            // "SOSHOME2014", so it is not added a second time.
                                            if (SOSDataInfo[ifound, i, 0].Contains(item.ToUpper()))
                                            {
                                                found = true;
                                            }
                                        }
                                        if (found == false)
                                        {
                                            ddDataBases.Items.Add(SOSDataInfo[ifound, i, 0]);
                                        }
                                        // The flag is reset for each slot, so one matched database
                                        // does not hide the next unmatched one.
                                        found = false;
                                    }                               
                                }
                            }
                            catch (Exception e)
                            {
                                rtbOut.AppendText("Check installed SOS databases that are not attached SQL failed: " + e + "\r\n", Color.Red, 12);
                            }

                            // The first entry is always selected when there is one, so
                            // getDataStatus has a database to query right away.
                            if (ddDataBases.Items.Count != 0)
                            {
                                ddDataBases.SelectedIndex = 0;
                            }
                            else
                            {
                                ddDataBases.Items.Add("No databases found");
                                ddDataBases.SelectedIndex = 0;
                            }
                        myConn.Close();
                    }
                }
                // An unsupported instance never reaches the query block, so it gets this one
                // explanatory entry.
                if (password == "invalid")
                {
                    ddDataBases.Items.Add("Unknown sa pw for databases");
                    ddDataBases.SelectedIndex = 0;
                }
            }
            catch (Exception e)
            {
                rtbOut.AppendText("get database error: " + e + "\r\n", Color.Red, 10);
            }
        }

        /// <summary>
        /// Refreshes every per-database label for the current selection. First it scans the folders
        /// for compression and read-only flags and tests the application login through
        /// callImCompressed. Then it reads state_desc and user_access_desc from sys.databases and
        /// colours them. SOSCheckerFixer decides its repair branch from these label texts, so this
        /// must run before it does.
        /// </summary>
        private void getDataStatus()
        {
            getPassword();
            Boolean found = false;

            labelComp.Text = "";
            labelRead.Text = "";

            // The placeholder instance has no data folder to scan, so the file and login check is
            // skipped.
            if (ddInstances.SelectedItem != "No SQL instances found")
            {
                callImCompressed();
            }
          
            // Same gate as in getDatabases. When it fails, both database labels are blanked, which
            // SOSCheckerFixer reads as nothing known about the database.
            if (labelServices.Text == "Running" && password != "invalid")
            {
                try
                {
                    string myConnection = "server=localhost\\" + SQLInstance + ";uid=sa;pwd=" + password + ";";
                    String SelectedDB = Convert.ToString(ddDataBases.SelectedItem);
                    using (SqlConnection myConn = new SqlConnection(myConnection))
                    {
                        SqlConnection.ClearPool(myConn);
                        myConn.Open();
                        SqlCommand myCommand = new SqlCommand("use Master", myConn);
                        myCommand.ExecuteNonQuery();
                        using (myCommand = new SqlCommand("SELECT state_desc from sys.databases where name = @name", myConn))
                        {
                            // The name goes in as a parameter. A query that returns no row means
                            // the database is not attached, which the labels record as "DATABASE
                            // NOT FOUND".
                            myCommand.Parameters.AddWithValue("@name", SelectedDB);
                            using (var oReader = myCommand.ExecuteReader())
                            {
                                while (oReader.Read())
                                {
                                    labelOnline.Text = oReader[0] + "";
                                    found = true;
                                }
                                if (!found)
                                {
                                    labelOnline.Text = "DATABASE NOT FOUND";
                                }
                            }
                        }
                        if (found == true)
                        {
                            try
                            {
                                // A database can be listed as attached but still fail to open.
                                // Switching into it tests that, and the name is bracket-quoted
                                // with any ] doubled so that an unusual name stays one identifier.
                                myCommand = new SqlCommand("USE [" + SelectedDB.Replace("]", "]]") + "]", myConn);
                                myCommand.ExecuteNonQuery();
                            }
                            catch
                            {
                                labelOnline.Text = "Not able to open " + SelectedDB;
                            }
                        }

                        using (myCommand = new SqlCommand("SELECT user_access_desc from sys.databases where name = @name", myConn))
                        {

                            // The flag is reset so the access-mode query reports its own not-found
                            // case on its own.
                            found = false;
                            myCommand.Parameters.AddWithValue("@name", SelectedDB);
                            using (var oReader = myCommand.ExecuteReader())
                            {
                                while (oReader.Read())
                                {
                                    labelUserD.Text = oReader[0] + "";
                                    found = true;
                                }
                                if (!found)
                                {
                                    labelUserD.Text = "DATABASE NOT FOUND";
                                }
                            }
                        }
                        myConn.Close();
                    }
                }
                catch (Exception e)
                {
                    rtbOut.AppendText("Database Status error: " + e + "\r\n", Color.Red, 10);
                }
                // Only the exact texts "ONLINE" and "MULTI_USER" count as healthy and turn green.
                // Any other state, such as a not-found or an open failure message, turns red.
                if (labelOnline.Text == "ONLINE")
                {
                    labelOnline.ForeColor = Color.LimeGreen;
                }
                else
                {
                    labelOnline.ForeColor = Color.Red;
                }
                if (labelUserD.Text == "MULTI_USER")
                {
                    labelUserD.ForeColor = Color.LimeGreen;
                }
                else
                {
                    labelUserD.ForeColor = Color.Red;
                }
            }
            else
            {
                labelOnline.Text = "";
                labelUserD.Text = "";
            }
        }

        /// <summary>
        /// Copies the selected instance into SQLInstance and puts the status of its Windows service
        /// into labelServices. The name is built as mssql$ plus the instance, which is the service
        /// naming pattern for SQL Server named instances. The label text, such as "Running",
        /// "Stopped" or "Paused", is what every later method compares against.
        /// </summary>
        private void getInstanceService()
        {
            SQLInstance = ddInstances.SelectedItem.ToString();
            try
            {
                if (SQLInstance != "No SQL instances found")
                {
                    string ServiceName = "mssql$" + SQLInstance;
                    ServiceController service = new ServiceController(ServiceName);
                    // For a service that doesn't exist, reading Status throws. The catch logs the
                    // error and the label keeps its previous text.
                    labelServices.Text = Convert.ToString(service.Status);
                    if (labelServices.Text == "Running")
                    {
                        labelServices.ForeColor = Color.LimeGreen;
                    }
                    else
                    {
                        labelServices.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception e)
            {
                rtbOut.AppendText("Error getting service status :" + e + "\r\n", Color.Red, 12);
            }
        }
        #region UsefulRegistry.cs

        /// <summary>
        /// Searches the subkeys of the uninstall key for one whose DisplayName equals the given
        /// text exactly, and returns that entry's InstallLocation. It returns "" when nothing
        /// matches, and callers use "" to mean not installed.
        /// </summary>
        string FindByDisplayName(RegistryKey parentKey, string name)
        {
            var nameList = parentKey.GetSubKeyNames();

            for (int i = 0; i < nameList.Length; i++)
            {

                RegistryKey regKey = parentKey.OpenSubKey(nameList[i]);
                try
                {
                    // A subkey without DisplayName or InstallLocation gives a null value, and
                    // ToString then throws a null reference error. That error is skipped silently
                    // and the search goes on to the next subkey.
                    if (regKey.GetValue("DisplayName").ToString() == name)
                    {
                        return regKey.GetValue("InstallLocation").ToString();
                    }
                }
                catch (Exception n)
                {
                    if (!n.Message.Contains("Object reference not set to an instance of an object"))
                    {
                        rtbOut.AppendText("Error finding the registry key information: " + n + "\r\n", Color.Red, 12);
                    }
                }
                finally
                {
                    // Each opened subkey is closed in finally, both when a match is returned and
                    // when an error occurs.
                    if (regKey != null) regKey.Close();
                }
            }
            return "";
        }
        /// <summary>
        /// Reattaches every database registered for the selected instance, not just the selected
        /// one. SOSCheckerFixer uses it after it has had to restart the service. For each slot it
        /// tries a normal attach, falls back to recovery if that fails, and recreates the login and
        /// user after either one succeeds.
        /// </summary>
        private void AttachDBM()
        {
            Boolean attach = true;
            for (int i = 0; i < ddInstances.Items.Count; i++)
            {
                // SOSDataInfo[i, 0, 0] is set only for instances that have at least one installed
                // database, so an instance with none never matches here.
                if (SOSDataInfo[i, 0, 0] == OnForm(() => Convert.ToString(ddInstances.SelectedItem)))
                {
                    if (SOSDataInfo[i, 0, 0] == "SOSHOME80" || SOSDataInfo[i, 0, 0] == "SOSSCHOOL80")
                    {
                        // For these two instance names, MMUPDATE0 is attached from the SQL data
                        // root first. DoAttach then adds "Data\\" to that path because it doesn't
                        // contain "School Edition Data".
                        attach = DoAttach("MMUPDATE0", SqlPath() + "\\");
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        // Slot j+1 holds the database at position j of the lookup arrays in
                        // FindInstalledSOS, and an empty slot is skipped.
                        if (SOSDataInfo[i, j+1, 0] != null)
                        {
                            attach = DoAttach(SOSDataInfo[i, j+1, 0], SOSDataInfo[i, j+1, 1]);
                            if (attach == false)
                            {
                                attach = dataBaseRecovery(SOSDataInfo[i, j+1, 0], SOSDataInfo[i, j + 1, 1]);
                            }
                            if (attach == true)
                            {
                                attach = ReCreateUser(SOSDataInfo[i, j+1, 0], SOSDataInfo[i, j+1, 2], SOSDataInfo[i, j + 1, 3]);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Recreates the login and user only for the selected database of the selected instance.
        /// SOSCheckerFixer uses it when the database is healthy and only the application login
        /// failed.
        /// </summary>
        private void FixUserOnly()
        {
            bool attach;
            for (int i = 0; i < ddInstances.Items.Count; i++)
            {
                if (SOSDataInfo[i, 0, 0] == OnForm(() => Convert.ToString(ddInstances.SelectedItem)))
                {
                    for (int j = 0; j < 4; j++)
                    {
                        if (SOSDataInfo[i, j + 1, 0] == OnForm(() => Convert.ToString(ddDataBases.SelectedItem)))
                        {
                            attach = ReCreateUser(SOSDataInfo[i, j + 1, 0], SOSDataInfo[i, j + 1, 2], SOSDataInfo[i, j + 1, 3]);
                            if (attach ==true)
                            {
                                // Clearing the label makes the grading in the fixer worker stop
                                // reporting a login failure for this database.
                                OnForm(() => labelUser.Text = "");
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Attaches a database from its .mdf and _log.ldf files with sp_attach_db and then switches
        /// into it to check that it opens. It returns false on failure so the caller can try
        /// recovery instead. The folder layout depends on the path: a path containing "School
        /// Edition Data" holds the files directly, while any other path keeps them in a Data
        /// subfolder. For example, path "D:\\App\\" and name "DB1" give "D:\\App\\Data\\DB1.mdf"
        /// and "D:\\App\\Data\\DB1_log.ldf".
        /// </summary>
        private bool DoAttach(string name, string path)
        {
            getPassword();
            bool attach = true;
            rtbOut.AppendText("Trying to reattach database: " + name + "\r\n", Color.Black, 12);
            string myConnection = "server=localhost\\" + SQLInstance + ";uid=sa;pwd=" + password + ";";
            try
            {
                using (SqlConnection myConn = new SqlConnection(myConnection))
                {
                    myConn.Open();
                    SqlCommand myCommand;
                    if (path.Contains("School Edition Data"))
                    {
                        myCommand = new SqlCommand("EXEC sp_attach_db @dbname = @name, @filename1 = @file1, @filename2 = @file2", myConn);
                        myCommand.Parameters.AddWithValue("@name", name);
                        myCommand.Parameters.AddWithValue("@file1", path + name + ".mdf");
                        myCommand.Parameters.AddWithValue("@file2", path + name + "_log.ldf");
                    }
                    else
                    {
                        myCommand = new SqlCommand("EXEC sp_attach_db @dbname = @name, @filename1 = @file1, @filename2 = @file2", myConn);
                        myCommand.Parameters.AddWithValue("@name", name);
                        myCommand.Parameters.AddWithValue("@file1", path + "Data\\" + name + ".mdf");
                        myCommand.Parameters.AddWithValue("@file2", path + "Data\\" + name + "_log.ldf");
                    }
                    myCommand.ExecuteNonQuery();
                    // The name is placed into the statement text as it is, so this switch works
                    // only for names that are plain identifiers.
                    myCommand = new SqlCommand("use " + name, myConn);
                    myCommand.ExecuteNonQuery();
                    rtbOut.AppendText("Database: " + name + " is attached now\r\n", Color.LimeGreen, 12);
                    myConn.Close();
                    attach = true;
                }
            }
            catch (Exception DBA)
            {
                // MMUPDATE0 is optional. If its file is missing (Windows error 2 is file not
                // found) or it is already attached, the attach counts as successful and the caller
                // goes on to its own databases.
                if (DBA.Message.Contains("MMUPDATE0.mdf" + "\"" + ". Operating system error 2"))
                {
                    rtbOut.AppendText("Reattach database failed: MMUPDATE0 not found\r\n", Color.Gray, 10);
                    attach = true;
                }
                else if (DBA.Message.Contains("'MMUPDATE0' already exists"))
                {
                    attach = true;
                }
                else
                {
                    rtbOut.AppendText("Reattach database failed: " + DBA + "\r\n", Color.Red, 12);
                    attach = false; 
                }
            }
            return attach;
        }
        /// <summary>
        /// Fills SOSDataInfo for each listed instance. Each known instance name has parallel arrays
        /// of uninstall display names, database names, login names and login passwords, and howMany
        /// gives their length. Each display name is looked up in the uninstall key, and a hit
        /// stores the database's four fields in slot j+1. For example, an instance with four
        /// candidates where only the first and third are installed fills slots 1 and 3 and leaves 2
        /// and 4 null. It runs once, during the startup scan.
        /// </summary>
        private void FindInstalledSOS()
        {

            string SosRegistry = "";
            string key = "";
            string search = "";
            string[] find = { "" };
            string[] findDB = { "" };
            string[] findUser = { "" };
            string[] findUserPass = { "" };
            int howMany = 0;

            //Get the registry branch for the computer type
            if (Is64Bit == true)
            {
                SosRegistry = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            }
            else
            {
                SosRegistry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            }

            //Get the folder path from registry for the instances we support
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(SosRegistry);
            // Index i is also the first index of SOSDataInfo, so the array stays in step with the
            // list positions that later methods read from SelectedIndex.
            for (int i = 0; i < ddInstances.Items.Count; i++)
            {
                string found = Convert.ToString(ddInstances.Items[i]);
                switch (found)
                {
                    case "SOSHOME80":
                        find = new string[] { "Switched-On Schoolhouse 2014 - Home Edition Database", "Switched-On Schoolhouse 2013 - Home Edition Database" };
                        findDB = new string[] { "SOSHOME2014", "SOSHOME2013" };
                        findUser = new string[] { "SOSHOME14", "SOSHOME13" };
                        findUserPass = new string[] { "<USER_PASSWORD_1>", "<USER_PASSWORD_2>" };
                        howMany = 2;
                        break;
                    case "SOSHOME309":
                        find = new string[] { "Switched-On Schoolhouse 2012 - Home Edition Database", "Switched-On Schoolhouse 2011 - Home Edition Database", "Switched-On Schoolhouse 2010 - Home Edition Database", "Switched-On Schoolhouse 2009 - Home Edition Database" };
                        findDB = new string[] { "SOSHOME2012", "SOSHOME2011", "SOSHOME2010", "SOSHOME2009" };
                        findUser = new string[] { "SOSHOME12", "SOSHOME11", "SOSHOME10", "SOSHOME09" };
                        findUserPass = new string[] { "<USER_PASSWORD_3>", "<USER_PASSWORD_4>", "<USER_PASSWORD_5>", "<USER_PASSWORD_6>" };
                        howMany = 4;
                        break;
                    // Several instance names share the same database names and passwords, but each
                    // instance has its own first index, so their entries don't overwrite each
                    // other.
                    case "SOSSTUDENTSYNC80":
                        find = new string[] { "Switched-On Schoolhouse® 2014 - Student DL", "Switched-On Schoolhouse® 2013 - Student DL" };
                        findDB = new string[] { "SOSSCHOOL2014", "SOSSCHOOL2013" };
                        findUser = new string[] { "SOSSCHOOL14", "SOSSCHOOL13" };
                        findUserPass = new string[] { "<USER_PASSWORD_7>", "<USER_PASSWORD_8>" };
                        howMany = 2;
                        break;
                    case "SOSSTUDENTSYNC50":
                        find = new string[] { "Switched-On Schoolhouse 2012® - Student DL", "Switched-On Schoolhouse 2011 - Student DL", "Switched-On Schoolhouse 2010 - Student DL", "Switched-On Schoolhouse 2009 - Student DL" };
                        findDB = new string[] { "SOSSCHOOL2012", "SOSSCHOOL2011", "SOSSCHOOL2010", "SOSSCHOOL2009" };
                        findUser = new string[] { "SOSSCHOOL12", "SOSSCHOOL11", "SOSSCHOOL10", "SOSSCHOOL09" };
                        findUserPass = new string[] { "<USER_PASSWORD_9>", "<USER_PASSWORD_10>", "<USER_PASSWORD_11>", "<USER_PASSWORD_12>" };
                        howMany = 4;
                        break;
                    case "SOSTEACHERSYNC80":
                        find = new string[] { "Switched-On Schoolhouse® 2014 - Teacher DL", "Switched-On Schoolhouse® 2013 - Teacher DL" };
                        findDB = new string[] { "SOSSCHOOL2014", "SOSSCHOOL2013" };
                        findUser = new string[] { "SOSSCHOOL14", "SOSSCHOOL13" };
                        findUserPass = new string[] { "<USER_PASSWORD_7>", "<USER_PASSWORD_8>" };
                        howMany = 2;
                        break;
                    case "SOSTEACHERSYNC50":
                        find = new string[] { "Switched-On Schoolhouse® 2012 - Teacher DL", "Switched-On Schoolhouse 2011 - Teacher DL", "Switched-On Schoolhouse 2010 - Teacher DL", "Switched-On Schoolhouse 2009 - Teacher DL" };
                        findDB = new string[] { "SOSSCHOOL2012", "SOSSCHOOL2011", "SOSSCHOOL2010", "SOSSCHOOL2009" };
                        findUser = new string[] { "SOSSCHOOL12", "SOSSCHOOL11", "SOSSCHOOL10", "SOSSCHOOL09" };
                        findUserPass = new string[] { "<USER_PASSWORD_9>", "<USER_PASSWORD_10>", "<USER_PASSWORD_11>", "<USER_PASSWORD_12>" };
                        howMany = 4;
                        break;
                    case "SOSSCHOOL80":
                        find = new string[] { "Switched-On Schoolhouse® 2014 - School Edition Database", "Switched-On Schoolhouse® 2013 - School Edition Database" };
                        findDB = new string[] { "SOSSCHOOL2014", "SOSSCHOOL2013" };
                        findUser = new string[] { "SOSSCHOOL14", "SOSSCHOOL13" };
                        findUserPass = new string[] { "<USER_PASSWORD_7>", "<USER_PASSWORD_8>" };
                        howMany = 2;
                        break;
                    case "SOSSCHOOL50":
                        find = new string[] { "Switched-On Schoolhouse® 2012 - School Edition Database", "Switched-On Schoolhouse 2011 - School Edition Database", 
                                            "Switched-On Schoolhouse 2010 - School Edition Database", "Switched-On Schoolhouse 2009 - School Edition Database" };
                        findDB = new string[] { "SOSSCHOOL2012", "SOSSCHOOL2011", "SOSSCHOOL2010", "SOSSCHOOL2009" };
                        findUser = new string[] { "SOSSCHOOL12", "SOSSCHOOL11", "SOSSCHOOL10", "SOSSCHOOL09" };
                        findUserPass = new string[] { "<USER_PASSWORD_9>", "<USER_PASSWORD_10>", "<USER_PASSWORD_11>", "<USER_PASSWORD_12>" };
                        howMany = 4;
                        break;
                    default:
                        // An unknown instance name gets no lookups, so its SOSDataInfo row stays
                        // null and no repair step matches it.
                        howMany = 0;
                        break;
                }
                for (int j = 0; j < howMany; j++)
                {
                    search = find[j];
                    key = FindByDisplayName(rootKey, search);
                    // FindByDisplayName returns "" for a product that isn't installed, so that
                    // slot stays empty.
                    if (key != "")
                    {
                        //Should never be able to go out of place with the arrays since they are all the same size
                        try
                        {
                            // The instance name is written only when a database is found. This is
                            // what allows AttachDBM, FixUserOnly and SOSCheckerFixer to match the
                            // row by name.
                            SOSDataInfo[i, 0, 0] = Convert.ToString(ddInstances.Items[i]);
                            SOSDataInfo[i, j + 1, 0] = findDB[j];
                            SOSDataInfo[i, j + 1, 1] = key;
                            SOSDataInfo[i, j + 1, 2] = findUser[j];
                            SOSDataInfo[i, j + 1, 3] = findUserPass[j];
                        }
                        catch (Exception e)
                        {
                            // An instance at list position 8 or later is outside the first
                            // dimension of the array. The write throws and is logged here rather
                            // than stopping the scan.
                            rtbOut.AppendText(e + "\r\n", Color.Red, 12);
                        }
                    }
                }
            }
        }
        //Check files for compression or read only
        private void ImCompressed(DirectoryInfo path)
        {
            // Checks the folder itself, then each file, then recurses into every subfolder. The
            // labels are only ever set here, never cleared, so one flagged item anywhere in the
            // tree leaves the warning up. Callers clear the labels before each scan.
            FileAttributes attributes = path.Attributes;
            if ((attributes & FileAttributes.Compressed) == FileAttributes.Compressed)
            {
                labelComp.Text = "Compressed Files Found!";
            }
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                labelRead.Text = "Read Only Files Found!";
            }
            var files = path.GetFiles();
            foreach (var f in files)
            {
                if ((f.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed)
                {
                    labelComp.Text = "Compressed Files Found!";
                }
                if ((f.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    labelRead.Text = "Read Only Files Found!";
                }
            }
            var dir = path.GetDirectories();
            foreach (var d in dir)
            {
                ImCompressed(d);
            }
        }
        //remove the read only 
        private void unReadonly(FileInfo path)
        {
            // Refresh reloads the cached attributes, so later reads of this FileInfo see the flag
            // as cleared.
            path.IsReadOnly = false;
            path.Refresh();
        }
        //decompress files
        private bool DeCompress(DirectoryInfo path)
        {
            bool normalized;
            try
            {
                // A WMI object path needs every backslash doubled, so "C:\\A" is written as
                // "C:\\\\A" inside Win32_Directory.Name="...".
                using (ManagementObject obDir = new ManagementObject("Win32_Directory.Name=\"" + path.FullName.Replace(@"\", @"\\") + "\""))
                {
                    obDir.InvokeMethod("Uncompress", null, null);
                }
                var files = path.GetFiles();
                foreach (var f in files)
                {
                    unReadonly(f);
                }
                var dir = path.GetDirectories();
                foreach (var d in dir)
                {
                    // Each nested call catches and logs its own errors, so a failing subfolder
                    // doesn't stop the siblings after it.
                    DeCompress(d);
                }
                normalized = true;
            }
            catch (Exception e)
            {
                rtbOut.AppendText("Normalizing didn't work! error: " + e + "\r\n", Color.Red, 12);
                normalized = false;
            }
            return normalized;
        }

        /// <summary>
        /// Clears the compression and read-only flags, then scans the instance's SQL data root.
        /// When the service is running and the password is known, it also scans the selected
        /// database's install folder and tests the application login for it. getDataStatus calls
        /// it, and these labels are what SOSCheckerFixer reads to decide whether to normalize
        /// files.
        /// </summary>
        private void callImCompressed()
        {
            labelComp.Text = "";
            labelRead.Text ="";
            String SelectedDB = Convert.ToString(ddDataBases.SelectedItem);
            DirectoryInfo di = new DirectoryInfo(SqlPath());
            int ifound = ddInstances.SelectedIndex;
            ImCompressed(di);

            if (labelServices.Text == "Running" && password != "invalid")
            {
                try
                {
                    for (int i = 1; i < 5; i++)
                    {
                        if (SOSDataInfo[ifound, i, 0] != null)
                        {
                            // The selected name is upper-cased to match the upper-case names
                            // stored in SOSDataInfo.
                            if (SOSDataInfo[ifound, i, 0].Contains(SelectedDB.ToUpper()))
                            {
                                di = new DirectoryInfo(SOSDataInfo[ifound, i, 1]);
                                ImCompressed(di);
                                UserExists(SOSDataInfo[ifound, i, 0], SOSDataInfo[ifound, i, 2], SOSDataInfo[ifound, i, 3]);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    rtbOut.AppendText("Checking for compressed or read only files failed! error: " + e + "\r\n", Color.Red, 10);
                }
            }
        }

        /// <summary>
        /// Repairs the folders that callImCompressed checks: the SQL data root and then the install
        /// folder of the selected database. It runs on the fixer worker, so selections are read
        /// through OnForm. After the loop it clears the flags, and it always returns true.
        /// </summary>
        private bool callDeCompress()
        {
            rtbOut.AppendText("Please wait while the program is Normalizing files and Folders\r\n", Color.Black, 12);
            String SelectedDB = OnForm(() => Convert.ToString(ddDataBases.SelectedItem));
            DirectoryInfo di = new DirectoryInfo(SqlPath());
            int ifound = OnForm(() => ddInstances.SelectedIndex);
            DeCompress(di);
            if (ddDataBases.Items.Count != 0 && password != "invalid")
            {
                try
                {
                    for (int i = 1; i < 5; i++)
                    {
                            if (SOSDataInfo[ifound, i, 0] != null)
                            {
                                if (SOSDataInfo[ifound, i, 0].Contains(SelectedDB.ToUpper()))
                                {
                                    // The trailing backslash from InstallLocation is trimmed
                                    // before a DirectoryInfo is built from it. The WMI path built
                                    // in DeCompress then names the folder without a separator at
                                    // the end.
                                    var path = SOSDataInfo[ifound, i, 1].TrimEnd('\\');
                                    di = new DirectoryInfo(path);
                                    DeCompress(di);
                                }
                            }
                    }
                    rtbOut.AppendText("Normalizing the files and folders worked\r\n", Color.LimeGreen, 12);
                    OnForm(() => labelComp.Text = "");
                    OnForm(() => labelRead.Text = "");
                }
                catch (Exception e)
                {
                    rtbOut.AppendText("Normalizing files and folders failed: " + e + "\r\n", Color.Red, 10);
                }
            }
            return true;
        }
        /// <summary>
        /// Sets the instance's service to start automatically through WMI. It then flips the
        /// service according to labelServices: a stopped service is started, a paused one is
        /// stopped and started again, and a running one is stopped. Each wait is bounded, and the
        /// label is updated to the new state. It returns false if any step threw. Any other label
        /// text leaves the service alone and still returns true.
        /// </summary>
        private bool SQLStart()
        {
            Boolean stateChanged = true;
            ServiceController service = new ServiceController("mssql$" + SQLInstance);

            //Test to changing a service option, put in try in case we fail to get rights
            try
            {
                string Param = "Win32_Service.Name='mssql$" + SQLInstance + "'";
                ManagementPath ObjPath = new ManagementPath(Param);
                ManagementObject ManageInstalledService = new ManagementObject(ObjPath);
                // ChangeStartMode takes the start mode as its one argument, so the instance starts
                // again by itself after a reboot.
                object[] WmiMethodParameters = new object[] { "Automatic"};
                ManageInstalledService.InvokeMethod("ChangeStartMode", WmiMethodParameters);
            }
            catch (Exception e)
            {
                rtbOut.AppendText(e + "\r\n", Color.Red, 12);
            }           
            //start the service we we just change the startup mode
            if (OnForm(() => labelServices.Text == "Stopped"))
            {
                try
                {
                    rtbOut.AppendText("Trying to start the SQL service...\r\n", Color.Black, 12);
                    var timeout = TimeSpan.FromMilliseconds(30000);
                    service.Start();
                    // WaitForStatus throws a timeout exception if the service hasn't reached
                    // Running within 30 seconds, and that counts as a failed change.
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    OnForm(() => labelServices.Text = "Running");
                }
                catch (Exception Sqlmissing)
                {
                    rtbOut.AppendText(Sqlmissing.Message + "\r\n", Color.Red, 12);
                    stateChanged = false;
                }
            }
            else if (OnForm(() => labelServices.Text == "Paused"))
            {
                try
                {
                    rtbOut.AppendText("Trying to unpause the SQL service...\r\n", Color.Black, 12);
                    // The stop and the start share one 40-second budget. For example, if the stop
                    // took 12000 ms, the start is given 40000 - 12000 = 28000 ms.
                    Int32 t1 = Environment.TickCount;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(40000);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Int32 t2 = Environment.TickCount;
                    Int32 span = t2 - t1;
                    TimeSpan des_timeout = TimeSpan.FromMilliseconds(40000 - span);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, des_timeout);
                    OnForm(() => labelServices.Text = "Running");
                }
                catch (Exception Sqlmissing)
                {
                    rtbOut.AppendText(Sqlmissing.Message + "\r\n", Color.Red, 12);
                    stateChanged = false;
                }
            }
            else if (OnForm(() => labelServices.Text == "Running"))
            {
                try
                {
                    rtbOut.AppendText("Trying to stop the SQL service...\r\n", Color.Black, 12);
                    var timeout = TimeSpan.FromMilliseconds(30000);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    // The label now reads "Stopped". SOSCheckerFixer relies on that: its next
                    // block treats any status other than Running as needing a start.
                    OnForm(() => labelServices.Text = "Stopped");
                }
                catch (Exception Sqlmissing)
                {
                    rtbOut.AppendText(Sqlmissing.Message + "\r\n", Color.Red, 12);
                    stateChanged = false;
                }
            }
            if (stateChanged == true)
            {
                rtbOut.AppendText("SQL service changed state!\r\n", Color.LimeGreen, 12);
                return true;
            }
            else
            {
                rtbOut.AppendText("SQL service did not change state!\r\n", Color.Red, 12);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a database whose attach failed or that is not online and multi-user. It deletes
        /// the log file through xp_cmdshell and reattaches from the .mdf alone, which makes SQL
        /// Server create a new log. It then puts the database into emergency and single-user mode,
        /// runs DBCC CHECKDB with REPAIR_ALLOW_DATA_LOSS, and sets it back online and multi-user.
        /// Open is outside the try, so a failed connection is not caught here and goes to the
        /// caller.
        /// </summary>
        private bool dataBaseRecovery(string name, string path)
        {
            getPassword();
            rtbOut.AppendText("Problem with Database found trying to fix now\r\n", Color.Orange, 12);
            bool attach = true;
            string myConnection = "server=localhost\\" + SQLInstance + ";uid=sa;pwd=" + password + ";";
            SqlCommand myCommand;
            using (SqlConnection myConn = new SqlConnection(myConnection))
            {
                myConn.Open();
                try
                {
                    // xp_cmdshell can only be configured while advanced options are shown, and
                    // each sp_configure takes effect only after RECONFIGURE.
                    myCommand = new SqlCommand("sp_configure 'show advanced options', 1;", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("RECONFIGURE;", myConn);
                    myCommand.ExecuteNonQuery();
                    try
                    {
                        myCommand = new SqlCommand("sp_configure 'xp_cmdshell', 1;", myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("RECONFIGURE;", myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("exec xp_cmdshell @cmd", myConn);
                        // The log file is found with the same folder rule as in DoAttach, in the
                        // path itself or under Data.
                        myCommand.Parameters.AddWithValue("@cmd", "del \"" + (path.Contains("School Edition Data") ? path : path + "Data\\") + name + "_log.ldf\"");
                        myCommand.ExecuteNonQuery();
                    }
                    finally
                    {
                        // In finally, xp_cmdshell is turned off again even when the delete failed.
                        myCommand = new SqlCommand("sp_configure 'xp_cmdshell', 0;", myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("RECONFIGURE;", myConn);
                        myCommand.ExecuteNonQuery();
                    }
                    try
                    {
                        if (path.Contains("School Edition Data"))
                        {
                            myCommand = new SqlCommand("EXEC sp_attach_single_file_db @dbname = @name, @physname = @file", myConn);
                            myCommand.Parameters.AddWithValue("@name", name);
                            myCommand.Parameters.AddWithValue("@file", path + name + ".mdf");
                        }
                        else
                        {
                            myCommand = new SqlCommand("EXEC sp_attach_single_file_db @dbname = @name, @physname = @file", myConn);
                            myCommand.Parameters.AddWithValue("@name", name);
                            myCommand.Parameters.AddWithValue("@file", path + "Data\\" + name + ".mdf");
                        }
                        myCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    myCommand = new SqlCommand("alter database " + name + " set emergency", myConn);
                    myCommand.ExecuteNonQuery();
                    // REPAIR_ALLOW_DATA_LOSS needs the database in single-user mode, so this step
                    // comes before CHECKDB. Online and multi-user are set back only after the
                    // repair.
                    myCommand = new SqlCommand("alter database " + name + " set single_user", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("dbcc checkdb (" + name + ",repair_allow_data_loss)", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("alter database " + name + " set online", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("alter database " + name + " set multi_user", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("use " + name, myConn);
                    myCommand.ExecuteNonQuery();
                    rtbOut.AppendText("Recovery Worked\r\n", Color.LimeGreen, 12);
                    attach = true;
                }
                catch (Exception e)
                {
                    rtbOut.AppendText("Recovery failed! Error: " + e + "\r\n", Color.Red, 12);
                    attach = false;

                }
                myConn.Close();
            }
            return attach;
        }
        /// <summary>
        /// Tests whether the application login can open its own database by opening and closing a
        /// connection with those credentials. Any failure, for any reason, shows "&lt;user&gt; LOG
        /// IN FAILED" in labelUser. SOSCheckerFixer reads that text to choose FixUserOnly.
        /// </summary>
        private void UserExists(string dataBase ,string userName, string pass)
        {
            labelUser.Text = "";
            try
            {
                string myConnection = "server=localhost\\" + SQLInstance + ";Database=" + dataBase + ";uid=" + userName + ";pwd=" + pass + ";";
                using (SqlConnection myConn = new SqlConnection(myConnection))
                {
                    SqlConnection.ClearPool(myConn);
                    myConn.Open();
                    myConn.Close();
                }             
            }
            catch (Exception)
            {
                labelUser.Text = userName + " LOG IN FAILED";
            }
        }
        /// <summary>
        /// Rebuilds the application login and its database user from scratch. It drops the server
        /// login if one exists and creates it again with the password and default database. Inside
        /// the database it then drops any schema and user of that name, creates the user with a
        /// same-named default schema, grants db_owner and db_backupoperator, enables the login and
        /// ties the user to the login. It returns true on success, and also when only MMUPDATE0 is
        /// missing.
        /// </summary>
        private bool ReCreateUser(string name, string userName, string userPass)
        {
            getPassword();
            string myConnection = "server=localhost\\" + SQLInstance + ";uid=sa;pwd=" + password + ";";
            using (SqlConnection myConn = new SqlConnection(myConnection))
            {
                try
                {
                    rtbOut.AppendText("Recreating User for: " + name + "\r\n", Color.Black, 12);
                    myConn.Open();
                    // Login, user and password values are placed into the statement text as they
                    // are. This works here because they come from the fixed tables in
                    // FindInstalledSOS.
                    SqlCommand myCommand = new SqlCommand("IF  EXISTS (SELECT * FROM master.dbo.syslogins WHERE name = N'" + userName + "')\nEXEC master.dbo.sp_droplogin @loginame = N'"+userName+"'", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("use Master", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("CREATE LOGIN " + userName + " WITH PASSWORD=N'" + userPass + "', DEFAULT_DATABASE=" + name + ", DEFAULT_LANGUAGE=us_english, CHECK_EXPIRATION=OFF, CHECK_POLICY=ON", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("use " + name, myConn);
                    myCommand.ExecuteNonQuery();
                    //fix some past user issue where they where made sa and no longer can login
                    myCommand = new SqlCommand("IF  EXISTS (SELECT * FROM sys.schemas WHERE name = N'" + userName + "')\ndrop schema " + userName, myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" + userName + "')\ndrop user " + userName, myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("CREATE USER " + userName + " FOR LOGIN " + userName + " WITH DEFAULT_SCHEMA=" + userName, myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("EXEC sp_addrolemember 'db_owner', '" + userName + "'", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("EXEC sp_addrolemember 'db_backupoperator', '" + userName + "'", myConn);
                    myCommand.ExecuteNonQuery();
                    myCommand = new SqlCommand("ALTER LOGIN " + userName + " Enable", myConn);
                    myCommand.ExecuteNonQuery();
                    //Some DB's comes with a default user already in the database. This makes sure only the user we just created is kept
                    myCommand = new SqlCommand("use " + name, myConn);
                    myCommand.ExecuteNonQuery();

                    // update_one links the database user to the server login of the same name by
                    // its security identifier, so the user works with the login just recreated.
                    myCommand = new SqlCommand("execute sp_change_users_login 'update_one', '"+userName+"', '"+userName+"'", myConn);
                    myCommand.ExecuteNonQuery();

                    rtbOut.AppendText("Recreating the user for: " + name + " worked\r\n", Color.LimeGreen, 12);
                    // The same two instance names that attach MMUPDATE0 also get the user added
                    // there with the same roles.
                    if (SQLInstance == "SOSHOME80" || SQLInstance == "SOSSCHOOL80")
                    {
                        rtbOut.AppendText("Recreating the user for MMUPDATE0\r\n", Color.Black, 12);
                        myCommand = new SqlCommand("use MMUPDATE0", myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("IF  EXISTS (SELECT * FROM sys.schemas WHERE name = N'" + userName + "')\ndrop schema " + userName, myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" + userName + "')\ndrop user " + userName, myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("CREATE USER " + userName + " FOR LOGIN " + userName + " WITH DEFAULT_SCHEMA=" + userName, myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("EXEC sp_addrolemember 'db_owner', '" + userName + "'", myConn);
                        myCommand.ExecuteNonQuery();
                        myCommand = new SqlCommand("EXEC sp_addrolemember 'db_backupoperator', '" + userName + "'", myConn);
                        myCommand.ExecuteNonQuery();
                        rtbOut.AppendText("Recreating the user for MMUPDATE0 worked\r\n", Color.LimeGreen, 12);

                    }
                    myConn.Close();
                    return true;
                }
                catch (Exception e)
                {
                    // MMUPDATE0 can be absent on these instances. The main database's user was
                    // already rebuilt before this point, so that case still returns true.
                    if (e.Message.Contains("Database 'MMUPDATE0' does not exist"))
                    {
                        rtbOut.AppendText("Recreating the user Failed: MMUPDATE0 not found\r\n", Color.Gray, 10);
                        return true;
                    }
                    else
                    {
                        rtbOut.AppendText("SQL error" + e + "\r\n", Color.Red, 12);
                        return false;
                    }
                }  
            }
        }
        /// <summary>
        /// Finds the SQLDataRoot folder of the current instance. It checks each SQL Server registry
        /// subkey whose name starts with MSSQL and contains a dot, whose default value is an
        /// instance name. It returns "" when no subkey matches SQLInstance.
        /// </summary>
        private string SqlPath()
        {
            string Path = "";
            string SqlRegistry = "";

            if (Is64Bit == true)
            {
                SqlRegistry = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\";
            }
            else
            {
                SqlRegistry = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
            }

            using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(SqlRegistry))
            {
                foreach (string SKeyName in rootKey.GetSubKeyNames())
                {
                    // The dot skips subkeys such as MSSQLServer and keeps only the per-instance
                    // keys.
                    if (SKeyName.StartsWith("MSSQL") && SKeyName.Contains("."))
                    {
                        RegistryKey SKey = rootKey.OpenSubKey(SKeyName);
                        try
                        {
                            string instance = SKey.GetValue("").ToString();
                            if (instance == SQLInstance)
                            {
                                // The last matching subkey wins. A subkey without Setup or
                                // SQLDataRoot throws a null reference error here, which the catch
                                // below skips silently.
                                Path = SKey.OpenSubKey(@"Setup").GetValue("SQLDataRoot").ToString();
                            }
                        }
                        catch (Exception e)
                        {
                            if (!e.Message.Contains("Object reference not set to an instance of an object"))
                            {
                                rtbOut.AppendText(e + "\r\n", Color.Red, 12);
                            }
                        }
                        finally
                        {
                            if (SKey != null) SKey.Close();
                        }
                    }
                }
            }
            return Path;
        }

        /// <summary>
        /// Checks and repairs the selected database of the selected instance, using the label texts
        /// that getDataStatus left behind. It returns "0" for an unsupported or empty selection,
        /// "1" when no problem was found, and "2" when a repair branch ran. The fixer worker then
        /// grades a "2" by looking at the labels again. At most one branch of the chain below runs,
        /// in this order of priority: file flags (which may also lead into the service branch),
        /// service not running, no service info, database missing, database unhealthy, then login
        /// failing.
        /// </summary>
        private string SOSCheckerFixer()
        {
            bool test;
            bool attach = true;

            // Comparing against the same literal that the scan added tells apart the placeholder
            // entry left when no instance was found.
            if (OnForm(() => ddInstances.SelectedItem == "No SQL instances found"))
            {
                rtbOut.AppendText(OnForm(() => ddInstances.SelectedItem) + " either database not installed or this is a client install\r\n", Color.Blue, 12);
                return "0";
            }
            else
            {
                getPassword();
                if (password == "invalid")
                {
                    rtbOut.AppendText(OnForm(() => ddInstances.SelectedItem) + " isn't support with this tool\r\n", Color.Blue, 12);
                    return "0";
                }
            }
            // Files are normalized while SQL Server is stopped, so a running service is stopped
            // first. SQLStart stops it because the label reads "Running", which leaves the label
            // at "Stopped" for the next block.
            if (OnForm(() => labelComp.Text != "" || labelRead.Text != ""))
            {

                if (OnForm(() => labelServices.Text == "Running"))
                {
                    test = SQLStart();
                }
                // The result of callDeCompress replaces the stop result, and callDeCompress always
                // returns true, so the flags are always cleared here.
                test = callDeCompress();
                if (test == true)
                {
                    OnForm(() => labelComp.Text = "");
                    OnForm(() => labelRead.Text = "");
                }
            }
            //Checking for Compress before trying to start the SQL services
            if (OnForm(() => labelServices.Text != "Running" && labelServices.Text != ""))
            {
                try
                {
                    int ifound = OnForm(() => ddInstances.SelectedIndex);
                    DirectoryInfo di;
                    for (int i = 1; i < 5; i++)
                    {
                        if (SOSDataInfo[ifound, i, 1] != null)
                        {
                            di = new DirectoryInfo(SOSDataInfo[ifound, i, 1]);
                            // The folder scan updates labels, so it runs on the UI thread, and the
                            // labels are read back right after it.
                            OnForm(() => ImCompressed(di));
                            if (OnForm(() => labelComp.Text != "" || labelRead.Text != ""))
                            {
                                rtbOut.AppendText("Found files or folders to be normalized first for: " + SOSDataInfo[ifound, i, 0] + " Might take awhile\r\n", Color.Black, 12);
                                var path = SOSDataInfo[ifound, i, 1].TrimEnd('\\');
                                di = new DirectoryInfo(path);
                                DeCompress(di);
                                OnForm(() => labelComp.Text = "");
                                OnForm(() => labelRead.Text = "");
                                rtbOut.AppendText("Was able to normalize files or folders for: " + SOSDataInfo[ifound, i, 0] + "\r\n", Color.LimeGreen, 12);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    rtbOut.AppendText(e + "\r\n", Color.Red, 12);
                }
                test = SQLStart();
                if (test == false)
                {
                    rtbOut.AppendText("Trying to fix the SQL by moving Template data to data\r\n", Color.Black, 12);
                    //SQL won't start probrly due to someone adding new files to data ect
                    try
                    {
                        var curpath = SqlPath();
                        // Each file under Template Data is copied to the same relative path under
                        // DATA, overwriting what is there. For example, "R\\Template
                        // Data\\x\\a.mdf" goes to "R\\DATA\\x\\a.mdf".
                        var sourceDirectory = curpath + "\\Template Data";
                        var targetDirectory = curpath + "\\DATA";
                        foreach (string newPath in Directory.GetFiles(sourceDirectory, "*.*", SearchOption.AllDirectories))
                        {
                            File.Copy(newPath, newPath.Replace(sourceDirectory, targetDirectory), true);
                        }
                        rtbOut.AppendText("Fixed SQL by moving the Template data to data\r\n", Color.LimeGreen, 12);
                    }
                    catch (Exception e)
                    {
                        rtbOut.AppendText(e + "\r\n", Color.Gray, 10);
                    }

                    test = SQLStart();
                    if (test == true)
                    {
                        // After a restart, sa may not accept connections yet. Testsa waits for it
                        // before AttachDBM tries to reattach the databases.
                        attach = Testsa();
                        if (attach == true)
                        {
                            AttachDBM();
                        }
                    }
                    else
                    {
                        rtbOut.AppendText("SQL still fails to start! Need to Manually fix or reinstall SQL\r\n", Color.Red, 12);
                    }
                }
                else
                {
                    // When the first start succeeds, only the wait for sa is done here. The
                    // databases are not reattached.
                    attach = Testsa();
                }
            }
            else if (OnForm(() => labelServices.Text == ""))
            {
                rtbOut.AppendText("No SQL instances or Databases found, Is this client install?\r\n", Color.Red, 16);
            }
            //if DB not found attach it and re-create user
            else if (OnForm(() => labelOnline.Text == "DATABASE NOT FOUND" && labelUserD.Text == "DATABASE NOT FOUND"))
            {
                // Both labels read "DATABASE NOT FOUND" only when the service is running and the
                // database is not in sys.databases. That is the case of an installed database that
                // has been detached.
                for (int i = 0; i < ddInstances.Items.Count; i++)
                {
                    if (SOSDataInfo[i, 0, 0] == OnForm(() => Convert.ToString(ddInstances.SelectedItem)))
                    {
                        if (SOSDataInfo[i, 0, 0] == "SOSHOME80" || SOSDataInfo[i, 0, 0] == "SOSSCHOOL80")
                        {
                            attach = DoAttach("MMUPDATE0", SqlPath() + "\\");
                        }
                        for (int j = 0; j < 4; j++)
                        {
                            if (SOSDataInfo[i, j + 1, 0] == OnForm(() => Convert.ToString(ddDataBases.SelectedItem)))
                            {
                                attach = DoAttach(SOSDataInfo[i, j + 1, 0], SOSDataInfo[i, j + 1, 1]);
                                if (attach == false)
                                {
                                    attach = dataBaseRecovery(SOSDataInfo[i, j + 1, 0], SOSDataInfo[i, j + 1, 1]);
                                }
                                if (attach == true)
                                {
                                    attach = ReCreateUser(SOSDataInfo[i, j + 1, 0], SOSDataInfo[i, j + 1, 2], SOSDataInfo[i, j + 1, 3]);
                                }
                            }
                        }
                    }
                }
            }
            else if (OnForm(() => (labelOnline.Text != "" && labelOnline.Text != "ONLINE") || (labelUserD.Text != "MULTI_USER" && labelUserD.Text != "")))
            {
                for (int i = 0; i < ddInstances.Items.Count; i++)
                {
                    if (SOSDataInfo[i, 0, 0] == OnForm(() => Convert.ToString(ddInstances.SelectedItem)))
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            if (SOSDataInfo[i, j + 1, 0] == OnForm(() => Convert.ToString(ddDataBases.SelectedItem)))
                            {
                                // A database that exists but is not ONLINE or not MULTI_USER goes
                                // straight to recovery, and the result is not checked. The fixer
                                // worker decides success from the labels afterwards.
                                dataBaseRecovery(SOSDataInfo[i, j + 1, 0], SOSDataInfo[i, j + 1, 1]);
                            }
                        }
                    }
                }
            }
            else if (OnForm(() => labelUser.Text != ""))
            {
                FixUserOnly();
            }
            else
            {
                rtbOut.AppendText("No problem Found and " + OnForm(() => ddInstances.SelectedItem + "\\" + ddDataBases.SelectedItem) + " should be working!\r\n", Color.LimeGreen, 14);
                return "1";
            }
            // A repair branch has run. "2" asks the fixer worker to grade the outcome, unless the
            // database entry is the "No databases found" placeholder.
            if (OnForm(() => ddDataBases.SelectedItem != "No databases found"))
            {
                return "2";
            }
            return "0";
        }


        #endregion
        /// <summary>
        /// Runs the repair pass off the UI thread and writes a final report. It keeps one row per
        /// database checked: column 0 is the instance\\database text, column 1 is the code from
        /// SOSCheckerFixer, and column 2 is "1" when all five labels read healthy after a refresh.
        /// The table holds up to 20 rows.
        /// </summary>
        private void bgwSOSCheckerFixer_DoWork(object sender, DoWorkEventArgs e)
        {
            string[,] SumOfFiles = new string[20, 4];
            int counter = 0;

            // With the check box cleared, only the current selection is fixed. The remembered
            // selection is then restored, and the labels are refreshed so the grade reflects the
            // state after the repair.
            if (!checkBAll.Checked)
            {
                SumOfFiles[0, 1] = SOSCheckerFixer();
                OnForm(() => ddInstances.SelectedIndex = rememberInstance);
                OnForm(getInstanceService);
                OnForm(getDatabases);
                if (rememberDataBase != 100)
                {
                    OnForm(() => ddDataBases.SelectedIndex = rememberDataBase);
                }
                OnForm(getDataStatus);

                SumOfFiles[0, 0] = OnForm(() => ddInstances.SelectedItem + "\\" + ddDataBases.SelectedItem);
                // A database counts as fixed only when nothing is compressed, the access mode is
                // MULTI_USER, the login works, the service is Running and the state is ONLINE.
                if (OnForm(() => labelComp.Text == "" && labelUserD.Text == "MULTI_USER" && labelUser.Text == "" && labelServices.Text == "Running" && labelOnline.Text == "ONLINE"))
                {
                    SumOfFiles[0, 2] = "1";
                }
                else
                {
                    SumOfFiles[0, 2] = "0";
                }
                counter++;
            }
            else
            {
                // With the check box set, every instance is refreshed and its first database is
                // checked and graded. The loop below then selects each further database, refreshes
                // and checks it, so every listed database gets one row.
                for (int i = 0; i < ddInstances.Items.Count; i++)
                {
                    OnForm(() => ddInstances.SelectedIndex = i);
                    OnForm(getInstanceService);
                    OnForm(getDatabases);
                    OnForm(getDataStatus);
                    SumOfFiles[counter, 1] = SOSCheckerFixer();
                    // The selection is set and refreshed again after the fix, because a repair may
                    // have restarted the service or attached databases.
                    OnForm(() => ddInstances.SelectedIndex = i);
                    OnForm(getInstanceService);
                    OnForm(getDatabases);
                    OnForm(getDataStatus);
                    SumOfFiles[counter, 0] = OnForm(() => ddInstances.SelectedItem + "\\" + ddDataBases.SelectedItem);
                    if (OnForm(() => labelComp.Text == "" && labelUserD.Text == "MULTI_USER" && labelUser.Text == "" && labelServices.Text == "Running" && labelOnline.Text == "ONLINE"))
                    {
                        SumOfFiles[counter, 2] = "1";
                    }
                    else
                    {
                        SumOfFiles[counter, 2] = "0";
                    }
                    counter++;
                    // Index 0 was handled above together with the instance refresh, so this loop
                    // starts at 1.
                    for (int j = 1; j < ddDataBases.Items.Count; j++)
                    {
                        OnForm(() => ddDataBases.SelectedIndex = j);
                        OnForm(getDataStatus);
                        SumOfFiles[counter, 1] = SOSCheckerFixer();
                        OnForm(getDataStatus);
                        SumOfFiles[counter, 0] = OnForm(() => ddInstances.SelectedItem + "\\" + ddDataBases.SelectedItem);
                        if (OnForm(() => labelComp.Text == "" && labelUserD.Text == "MULTI_USER" && labelUser.Text == "" && labelServices.Text == "Running" && labelOnline.Text == "ONLINE"))
                        {
                            SumOfFiles[counter, 2] = "1";
                        }
                        else
                        {
                            SumOfFiles[counter, 2] = "0";
                        }
                        counter++;
                    }
                }
            }
            rtbOut.AppendText("Final Report:\r\n", Color.Black, 14);
            for (int i = 0; i < counter; i++)
            {
                rtbOut.AppendText(SumOfFiles[i, 0] + " Status: ", Color.Black, 10);
                // Report codes: "0" means not supported or nothing to fix, and "1" means healthy
                // without repair. For a "2", column 2 decides between "Was Fixed!" and "Failed to
                // fix!". For example, a row of code "2" with column 2 at "0" prints "Failed to
                // fix!".
                if (SumOfFiles[i, 1] == "0")
                {
                    rtbOut.AppendText("Not Supported or nothing there to fix\r\n", Color.Red, 12);
                }
                else if (SumOfFiles[i, 1] == "1")
                { 
                    rtbOut.AppendText("is Okay!\r\n", Color.LimeGreen, 12);
                }
                else if (SumOfFiles[i, 2] == "1")
                {
                    rtbOut.AppendText("Was Fixed!\r\n", Color.LimeGreen, 12);
                }
                else
                {
                    rtbOut.AppendText("Failed to fix!\r\n", Color.Red, 12);
                }
            }
        }
        //test the sa login a few times so that it actually connects before it continues
        //waits 5 seconds once connected and 15 seconds before each retry while SQL is still busy
        private bool Testsa()
        {
            // Gives up on the eighth failed attempt. That means seven 15-second waits, about 105
            // seconds in all, and the last failure returns false without waiting.
            int trying = 8;
            while (true)
            {
                try
                {
                    getPassword();
                    // With an unknown password, no connection is tried and the loop ends by
                    // returning true.
                    if (password != "invalid")
                    {
                        string myConnection = "server=localhost\\" + SQLInstance + ";uid=sa;pwd=" + password + ";";
                        using (SqlConnection myConn = new SqlConnection(myConnection))
                        {
                            myConn.Open();
                            myConn.Close();
                        }
                        rtbOut.AppendText("SQL sa is ready now\r\n", Color.LimeGreen, 12);
                        Thread.Sleep(5000);
                    }
                    break;
                }
                catch (Exception e)
                {
                    trying--;
                    if (trying == 0)
                    {
                        rtbOut.AppendText("Not able to reconnect to the SQL or is taking to long\r\n", Color.Red, 12);
                        return false;
                    }
                    else if (e.Message.Contains("script upgrade mode"))
                    {
                        rtbOut.AppendText("SQL is still doing script upgrade mode\r\n", Color.Black, 12);
                    }
                    else
                    {
                        rtbOut.AppendText(e + "\r\n", Color.Gray, 10);
                    }
                    Thread.Sleep(15000);
                }
            }
            return true;
        }
        /// <summary>
        /// Back on the UI thread, it puts back the instance and database the user had before
        /// pressing fix and refreshes all status labels for them. It then enables the controls
        /// again and stops the marquee.
        /// </summary>
        private void bgwSOSCheckerFixer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ddInstances.SelectedIndex = rememberInstance;
            getInstanceService();
            getDatabases();
            // The value 100 was stored when the database list was empty at click time, so there is
            // no index to restore.
            if (rememberDataBase != 100)
            {
                ddDataBases.SelectedIndex = rememberDataBase;
            }
            getDataStatus();
            bFix.Enabled = true;
            ddDataBases.Enabled = true;
            ddInstances.Enabled = true;
            checkBAll.Enabled = true;
            Cursor = Cursors.Default;
            progressBar1.MarqueeAnimationSpeed = 0;
            progressBar1.Style = ProgressBarStyle.Continuous;

        }
        /// <summary>
        /// Locks the selection controls and the button before starting the fixer. The worker reads
        /// the current selections throughout and changes them itself, and RunWorkerAsync throws if
        /// the worker is started again while it is still busy.
        /// </summary>
        private void bFix_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            progressBar1.MarqueeAnimationSpeed = 19;
            progressBar1.Style = ProgressBarStyle.Marquee;
            rtbOut.Clear();
            bFix.Enabled = false;
            ddDataBases.Enabled = false;
            ddInstances.Enabled = false;
            checkBAll.Enabled = false;
            // The selected indexes are saved so that the worker and its completion handler can
            // restore them after moving through other selections.
            rememberInstance = ddInstances.SelectedIndex;
            if (ddDataBases.Items.Count != 0)
            {
                rememberDataBase = ddDataBases.SelectedIndex;
            }
            else
            {
                rememberDataBase = 100;
            }
            bgwSOSCheckerFixer.RunWorkerAsync(); //start the worker
            
        }
    }
}
