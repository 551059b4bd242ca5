/*
 * Tests Form1's log writing, database check, registry program list and whole start-up run, partly
 * in-process and partly by running the built program under mono as a child process. PointSettingAt
 * rewrites the program's .config to switch the database host between localhost and an address the
 * tests expect to fail, and it must come before Start or IsServerConnectedUnderProgramSetting,
 * which read the config afresh. The tests then check Disconnect.txt and its archive in a fresh
 * working folder, and the rows of dbo.DeviceService read straight from PostgreSQL.
 */
using Microsoft.Win32;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Xunit;

// The tests share the setting, the working folder and the database: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsFormsApp2.Tests
{
    // Run under Mono and Xvfb after stubs/setup.sh, as README.md says: the stand-in machine is stubs/Wmi.txt.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// The built program beside the test assembly; its ".config" is what PointSettingAt edits
        /// and what the child process and the extra domain read.
        /// </summary>
        static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALTAVO.Device.Service.exe");
        const string Unreachable = "127.0.0.2";
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// A GUID in "N" form gives each test instance its own folder, so a Disconnect.txt or
        /// archive from one test never reaches the next.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "valtavo-" + Guid.NewGuid().ToString("N"));
        string Disconnect => Path.Combine(work, "Disconnect.txt");
        readonly Form1 form = new Form1();

        public Form1Tests()
        {
            Directory.CreateDirectory(work);
            // The test process works in the same folder that Start gives the child process.
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            // Restores the shared config, so a test that pointed it at Unreachable does not break
            // the tests after it.
            PointSettingAt("localhost");
            form.Dispose();
            // Moves out of work first, so the recursive delete does not remove the process's own
            // current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(work, true);
        }

        // Points the program's setting at another server.
        static void PointSettingAt(string host)
        {
            File.WriteAllText(Program + ".config", Regex.Replace(File.ReadAllText(Program + ".config"), "Data Source=[^;]*", "Data Source=" + host));
        }

        // IsServerConnected() in an application domain that reads the program's setting.
        static bool IsServerConnectedUnderProgramSetting()
        {
            // A new domain per call reads the program's config rather than the test assembly's, so
            // it sees the latest PointSettingAt.
            AppDomain domain = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Program + ".config" });
            try
            {
                // The lambda runs inside the new domain and hands back its answer as domain data,
                // read here as a boxed bool.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("connected", Form1.IsServerConnected()));
                return (bool)domain.GetData("connected");
            }
            finally
            {
                // Unloading in finally frees the domain even when the check throws.
                AppDomain.Unload(domain);
            }
        }

        // The start, as a user runs it, in the working folder, in the given locale if any.
        void Start(string locale = null)
        {
            // The path is quoted so a base directory with spaces stays one argument;
            // UseShellExecute must be false for EnvironmentVariables to apply.
            var start = new ProcessStartInfo("mono", "\"" + Program + "\"") { WorkingDirectory = work, UseShellExecute = false };
            if (locale != null)
            {
                start.EnvironmentVariables["LANG"] = locale;
            }
            using (Process process = Process.Start(start))
            {
                // A run that does not exit within 60 seconds fails the test instead of blocking
                // it.
                Assert.True(process.WaitForExit(60000), "the start did not end by itself");
            }
        }

        // The rows of dbo.DeviceService in the order they came, fields as in a line of Disconnect.txt, then ComputerName.
        static List<string[]> Rows()
        {
            using (var db = new NpgsqlConnection("Host=localhost;Database=VALTAVO01;Username=sa;Password=<password>"))
            {
                db.Open();
                var rows = new List<string[]>();
                // Time is cast to text so every field reads as a string; ctid order follows the
                // order rows were appended in these tests.
                using (NpgsqlDataReader reader = new NpgsqlCommand("SELECT Time::text, Name, UserName, IsAdmin, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor, ComputerName FROM dbo.DeviceService ORDER BY ctid", db).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL column stays null in the array rather than becoming an empty
                        // string.
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetString(i)).ToArray());
                    }
                }
                return rows;
            }
        }

        // The inventory of the stand-in machine: stubs/Wmi.txt, the programs stubs/setup.sh registers, the drives and the network card.
        static void AssertStandInMachine(string[] fields)
        {
            Assert.NotEmpty(fields[0]);
            // Fields 1 to 9 must match the values in Wmi.txt, with IsAdmin "True" only when the
            // tests run as root.
            Assert.Equal(new[] { "VALTAVO-PC01", @"VALTAVO\nguyenvana", (Environment.UserName == "root").ToString(), "OptiPlex 7070", "Intel(R) Core(TM) i7-9700 CPU @ 3.00GHz", "NVIDIA GeForce GTX 1650", "BSN-7070-0042", "16", "RAM-1A2B3C4D" }, fields.Skip(1).Take(9));
            // The disk field must hold "/" and the root drive's size in whole GiB, e.g.
            // 500107862016 bytes gives 465 by integer division.
            Assert.Contains("/" + new DriveInfo("/").TotalSize / (1024 * 1024 * 1024), fields[10]);
            // The MAC is the first interface whose address is not empty, written as bare hex
            // digits.
            Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Select(card => card.GetPhysicalAddress().ToString()).First(mac => mac != ""), fields[11]);
            Assert.Contains("Google Chrome$", fields[12]);
            // Disk entries run together with no separator, and a missing serial or size stays
            // empty.
            Assert.Equal("Name: Samsung SSD 860 EVO 500GB. Serial: S3Z1NB0K123456. Size: 500105249280Name: ST1000DM010-2EP102. Serial: ZN1ABC23. Size: 1000202273280Name: Generic- SD/MMC USB Device. Serial: . Size: ", fields[13]);
        }

        [Fact]
        public void WriteToFile_AppendsEachMessageToTodaysLog()
        {
            // Today's short date with slashes turned to underscores names the log; deleting it
            // first leaves only this test's lines.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");
            File.Delete(log);

            form.WriteToFile("first");
            form.WriteToFile("second");

            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(log));
        }

        [Fact]
        public void IsServerConnected_AnswersWhetherTheDatabaseOpens()
        {
            Assert.True(IsServerConnectedUnderProgramSetting());

            // From here the same check must fail to open.
            PointSettingAt(Unreachable);

            Assert.False(IsServerConnectedUnderProgramSetting());
        }

        [Fact]
        public void Start_Offline_EndsByItselfAndAppendsTheInventoryToDisconnectFile()
        {
            PointSettingAt(Unreachable);

            Start();
            Start();

            string[] lines = File.ReadAllLines(Disconnect);
            // Two offline starts append two lines rather than overwriting one.
            Assert.Equal(2, lines.Length);
            foreach (string line in lines)
            {
                string[] fields = line.Split('~');
                Assert.Equal(14, fields.Length);
                AssertStandInMachine(fields);
            }
        }

        [Fact]
        public void AppList_ListsEachDisplayNameAndSkipsSubkeysWithoutOne()
        {
            using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                try
                {
                    uninstall.CreateSubKey("ValtavoTestApp").SetValue("DisplayName", "VALTAVO Test App");
                    // This subkey has no DisplayName, so it must add nothing to the list.
                    uninstall.CreateSubKey("ValtavoTestUpdate").SetValue("Publisher", "VALTAVO");

                    string list = form.AppList();

                    Assert.Contains("VALTAVO Test App$", list);
                    // The text after the last "$" is an empty piece; reversing and skipping one
                    // drops it, so any other empty piece means a subkey without DisplayName still
                    // added a "$".
                    Assert.DoesNotContain("", list.Split('$').Reverse().Skip(1));
                }
                finally
                {
                    // Runs even on failure, so the test subkeys never stay in the registry.
                    uninstall.DeleteSubKeyTree("ValtavoTestApp");
                    uninstall.DeleteSubKeyTree("ValtavoTestUpdate");
                }
            }
        }

        [Fact]
        public void WriteToData_Connected_InsertsOneRowOfThisMachine()
        {
            int before = Rows().Count;

            form.WriteToData();

            // Single asserts exactly one new row.
            string[] row = Rows().Skip(before).Single();
            AssertStandInMachine(row);
            Assert.Equal(WindowsIdentity.GetCurrent().Name, row[14]);
        }

        [Fact]
        public void Start_Connected_ReplaysDisconnectFileBeforeTheCurrentRow()
        {
            // Day, month and year are unpadded, matching the archive name the program writes.
            string archive = Path.Combine(work, "Disconnect" + DateTime.Now.Day + "-" + DateTime.Now.Month + "-" + DateTime.Now.Year + ".txt");
            // One second earlier allows for times stored without fractions.
            DateTime started = DateTime.Now.AddSeconds(-1);
            PointSettingAt(Unreachable);
            Start("en_GB.UTF-8");
            Start("en_GB.UTF-8");
            string[] offline = File.ReadAllLines(Disconnect);
            int before = Rows().Count;

            PointSettingAt("localhost");
            Start();

            List<string[]> rows = Rows().Skip(before).ToList();
            Assert.Equal(3, rows.Count);
            for (int i = 0; i < 2; i++)
            {
                // Replayed rows carry a time within this run, while fields 1 to 13 must equal the
                // offline line.
                Assert.InRange(DateTime.Parse(rows[i][0]), started, DateTime.Now);
                Assert.Equal(offline[i].Split('~').Skip(1), rows[i].Skip(1).Take(13));
            }
            AssertStandInMachine(rows[2]);
            Assert.False(File.Exists(Disconnect));
            Assert.Equal(offline, File.ReadAllLines(archive));

            // A second backlog on the same day joins the first in its archive.
            PointSettingAt(Unreachable);
            Start();
            PointSettingAt("localhost");
            Start();

            // Five rows: three from the first replay and current row, then one replayed line and
            // one current row.
            Assert.Equal(5, Rows().Count - before);
            Assert.False(File.Exists(Disconnect));
            // The new backlog line is appended to the archive, giving 2 + 1 lines.
            Assert.Equal(3, File.ReadAllLines(archive).Length);
        }

        [Fact]
        public void Start_Connected_KeepsOnlyTheLinesNotYetStoredWhenTheReplayStopsPartway()
        {
            PointSettingAt(Unreachable);
            Start();
            // The first 40 characters of the stored line form a broken third line after its
            // newline, so replaying it fails.
            string cut = File.ReadAllText(Disconnect).Substring(0, 40);
            File.AppendAllText(Disconnect, cut);
            int before = Rows().Count;

            PointSettingAt("localhost");
            Start();
            Start();

            // Three rows: the good line and a current row from the first start, and one current
            // row from the second.
            Assert.Equal(3, Rows().Count - before);
            // Only the broken line is left in the file, with TrimEnd dropping the newline written
            // after it.
            Assert.Equal(cut, File.ReadAllText(Disconnect).TrimEnd());
        }
    }
}
