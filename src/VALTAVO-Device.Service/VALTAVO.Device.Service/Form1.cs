/*
 * Collects a hardware and software snapshot of the local Windows machine through WMI, the
 * registry, drive and network APIs, and stores it as one row in the DeviceService SQL table. The
 * form hides itself, runs WriteToData once when it is shown, and then closes, so each launch
 * produces one snapshot. WriteToData gathers every value first and then checks whether the server
 * can be reached. If it can, rows saved in Disconnect.txt by earlier offline runs are inserted
 * before the current row. If it cannot, the snapshot is appended to that file as one '~'-separated
 * line, and the writer and the replay loop must keep the same field order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows.Forms;


namespace WindowsFormsApp2
{
    /// <summary>
    /// Window that only hosts the collection run and is not meant to stay on screen.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Snapshot record whose properties follow the field order of a buffered Disconnect.txt
        /// line, starting with Time and ending with DiskInfor.
        /// </summary>
        public class Computer
        {
            public DateTime Time { get; set; }
            public string Name { get; set; }
            public string UserName { get; set; }
            public string IsAdmin { get; set; }
            public string Model { get; set; }
            public string CPU { get; set; }
            public string GPU { get; set; }
            public string Board { get; set; }
            public int RAM { get; set; }
            public string SeriRAM { get; set; }
            public string DiskComputer { get; set; }
            public string MAC { get; set; }
            public string AppList { get; set; }
            public string DiskInfor { get; set; }
            public Computer(DateTime time, string name, string username, string isadmin, string model, string cpu, string gpu, string board, int ram, string seriram, string diskcomputer, string mac, string app, string diskinfor)
            {
                this.Time = time;
                this.Name = name;
                this.UserName = username;
                this.IsAdmin = isadmin;
                this.Model = model;
                this.CPU = cpu;
                this.GPU = gpu;
                this.Board = board;
                this.RAM = ram;
                this.SeriRAM = seriram;
                this.DiskComputer = diskcomputer;
                this.MAC = mac;
                this.AppList = app;
                this.DiskInfor = diskinfor;
            }
        }
        
        /// <summary>
        /// Tests reachability by opening and immediately closing a throwaway connection built from
        /// the DeviceService connection string. Only a SqlException turns into false; any other
        /// exception type propagates to the caller.
        /// </summary>
        public static bool IsServerConnected()
        {

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DeviceService"].ConnectionString;
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                connection.Close();
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }
        List<Computer> tamComputer = new List<Computer>();
        /// <summary>
        /// All probes run before the reachability check, so the same values feed either the
        /// database insert or the offline line. Exceptions from these probes happen outside the try
        /// block and reach the caller.
        /// </summary>
        public void WriteToData()
        {
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DeviceService"].ConnectionString;
            SqlConnection conn = new SqlConnection(connectionString);

            string CPU = GetComponent("Win32_Processor", "Name");
            string GPU = GetComponent("Win32_VideoController", "Name");
            string Board = GetComponent("Win32_BaseBoard", "SerialNumber");
            string SeriRAM = GetComponent("Win32_PhysicalMemory", "SerialNumber");
            string Name = GetComponent("Win32_ComputerSystem", "Name");
            string Model = GetComponent("Win32_ComputerSystem", "Model");
            string UserName = GetComponent("Win32_ComputerSystem", "UserName");
            // TotalVisibleMemorySize is in kilobytes, and integer division by 1,000,000 truncates
            // to whole decimal gigabytes. For example, 16,677,000 becomes 16.
            int RAM = Convert.ToInt32(GetComponent("Win32_OperatingSystem", "TotalVisibleMemorySize")) / 1000000;
            string isAdmin = IsAdministrator();
            string applist = AppList();
            string DiskInfor = this.DiskInfor();
            string TotalDisk = this.TotalDisk();
            string MAC = GetMACAddress();

            try
            {
                if (IsServerConnected() == true)
                {


                    // Counts the buffered rows already inserted, so a failure partway through can
                    // remove exactly those lines from the file.
                    int sent = 0;
                    try
                    {
                        // Disconnect file
                        FileInfo f = new FileInfo("Disconnect.txt");
                        // If Disconnect.txt does not exist, reading Length throws, the catch below
                        // absorbs it with sent at 0, and control continues to the current insert.
                        if (f.Length != 0)
                        {
                            string[] readText = File.ReadAllLines("Disconnect.txt");
                            foreach (string s in readText)
                            {
                                // The connection is closed before each Open, because the previous
                                // iteration leaves it open.
                                conn.Close();
                                // Indices 0 to 13 follow the order written by the offline branch
                                // below. Time is kept as the stored sortable text, and RAM is kept
                                // as text.
                                string[] result = s.Split('~');
                                string query1 = "INSERT INTO dbo.DeviceService (Time, Name, UserName, IsAdmin, ComputerName, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor) values(@Time, @Name, @UserName, @IsAdmin, @ComputerName, @Model, @CPU, @GPU, @Board, @RAM, @SeriRAM, @DiskComputer, @MAC, @AppList, @DiskInfor)";
                                SqlCommand comd1 = new SqlCommand(query1, conn);
                                comd1.Parameters.Add("@Time", result[0]);
                                comd1.Parameters.Add("@Name", result[1]);
                                comd1.Parameters.Add("@UserName", result[2]);
                                comd1.Parameters.Add("@IsAdmin", result[3]);
                                // The buffered line has no account field, so the identity of the
                                // process doing the replay is used here, not the one that recorded
                                // the line.
                                comd1.Parameters.Add("@ComputerName", WindowsIdentity.GetCurrent().Name);
                                comd1.Parameters.Add("@Model", result[4]);
                                comd1.Parameters.Add("@CPU", result[5]);
                                comd1.Parameters.Add("@GPU", result[6]);
                                comd1.Parameters.Add("@Board", result[7]);
                                comd1.Parameters.Add("@RAM", result[8]);
                                comd1.Parameters.Add("@SeriRAM", result[9]);
                                comd1.Parameters.Add("@DiskComputer", result[10]);
                                comd1.Parameters.Add("@MAC", result[11]);
                                comd1.Parameters.Add("@AppList", result[12]);
                                comd1.Parameters.Add("@DiskInfor", result[13]);

                                conn.Open();
                                comd1.ExecuteNonQuery();
                                sent++;
                            }

                            // Keeps a copy of the replayed lines in a per-day archive file, named
                            // with unpadded day, month and year, before the buffer is deleted.
                            File.AppendAllText("Disconnect" + DateTime.Now.Day + "-" + DateTime.Now.Month + "-" + DateTime.Now.Year + ".txt", File.ReadAllText("Disconnect.txt"));
                            File.Delete("Disconnect.txt");
                        }
                    }
                    catch (Exception)
                    {
                        // Rewrites the buffer without its first sent lines, so rows already
                        // inserted are not sent again. If every line was sent before the failure,
                        // the file ends up empty, and the Length check skips it on the next run.
                        if (sent > 0) File.WriteAllLines("Disconnect.txt", File.ReadAllLines("Disconnect.txt").Skip(sent));
                        Console.Write("OK");
                    }
                    // Closes the connection left open by the replay loop so the current insert can
                    // open it again.
                    conn.Close();
                    // current file
                    var query = "INSERT INTO dbo.DeviceService (Time, Name, UserName, IsAdmin, ComputerName, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor) values(@Time, @Name, @UserName, @IsAdmin,@ComputerName, @Model, @CPU, @GPU, @Board, @RAM, @SeriRAM, @DiskComputer, @MAC, @AppList, @DiskInfor)";
                    SqlCommand comd = new SqlCommand(query, conn);
                    // Unlike the replayed rows, the current row passes Time as a DateTime value
                    // instead of text.
                    comd.Parameters.Add("@Time", DateTime.Now);
                    comd.Parameters.Add("@Name", Name);
                    comd.Parameters.Add("@UserName", UserName);
                    comd.Parameters.Add("@IsAdmin", isAdmin);
                    comd.Parameters.Add("@ComputerName", WindowsIdentity.GetCurrent().Name);
                    comd.Parameters.Add("@Model", Model);
                    comd.Parameters.Add("@CPU", CPU);
                    comd.Parameters.Add("@GPU", GPU);
                    comd.Parameters.Add("@Board", Board);
                    comd.Parameters.Add("@RAM", RAM.ToString());
                    comd.Parameters.Add("@SeriRAM", SeriRAM);
                    comd.Parameters.Add("@DiskComputer", TotalDisk);
                    comd.Parameters.Add("@MAC", MAC);
                    comd.Parameters.Add("@AppList", applist);
                    comd.Parameters.Add("@DiskInfor", DiskInfor);

                    conn.Open();
                    comd.ExecuteNonQuery();
                }
                else
                {
                    // One line per snapshot, with fields joined by '~' and the time in the "s"
                    // sortable format. A '~' or newline inside any value would shift the indices
                    // that the replay loop expects.
                    string writeText = DateTime.Now.ToString("s") +
                                  "~" + Name +
                                  "~" + UserName +
                                  "~" + isAdmin +
                                  "~" + Model +
                                  "~" + CPU +
                                  "~" + GPU +
                                  "~" + Board +
                                 "~" + RAM +
                                  "~" + SeriRAM +
                                  "~" + TotalDisk +
                                  "~" + MAC +
                                  "~" + applist +
                                  "~" + DiskInfor + "\n";
                    File.AppendAllText("Disconnect.txt", writeText);

                }

            }
            catch 
            {  
                // Reached when the probe, the replay recovery or the current insert throws. The
                // snapshot is then neither inserted nor buffered.
                Console.Write("Not OK");
            }                  
            finally
            {
                // Runs on every path, so the shared connection is closed whether the insert
                // succeeded, failed, or was never attempted.
                conn.Close();
            }
        }
        
        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role and
        /// returns the bool as the text "True" or "False".
        /// </summary>
        public static string IsAdministrator()
        {

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                return isAdmin.ToString();
            }
        }

        /// <summary>
        /// Reads every subkey under the machine-wide Uninstall key and keeps only entries that have
        /// a DisplayName. Each name is followed by '$', so a non-empty result always ends with '$'.
        /// </summary>
        public string AppList()
        {
            string uninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(uninstallRegKey))
            {
                string temp = string.Empty;
                foreach (string skName in rk.GetSubKeyNames())
                {
                    using (RegistryKey sk = rk.OpenSubKey(skName))
                    {
                        if (sk.GetValue("DisplayName") != null)
                        {
                            temp += sk.GetValue("DisplayName") + "$";

                        }

                    }
                }
                return temp;
            }
        }
        /// <summary>
        /// Concatenates model, serial and size in bytes for each physical disk, with no separator
        /// between disks, so consumers cannot split entries reliably.
        /// </summary>
        public string DiskInfor()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            string disk = "";
            foreach (ManagementObject wmi_HD in searcher.Get())
            {
                disk += "Name: " + wmi_HD["Model"] + ". Serial: " + wmi_HD["SerialNumber"] + ". Size: " + wmi_HD["Size"];
            }
            return disk;
        }
        /// <summary>
        /// Builds a string from ready drives only, skipping drives such as empty card readers that
        /// are not ready.
        /// </summary>
        public string TotalDisk()
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            string info = "";
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady == true)
                {
                    // Appends the drive name followed by its size in whole GiB. For example, C:\
                    // with 500,107,862,016 bytes gives 465, so the entry is "C:\465".
                    info += d.Name + d.TotalSize / (1024 * 1024 * 1024);
                }
            }
            return info;
        }
        /// <summary>
        /// Returns the physical address of the first adapter, in enumeration order, whose address
        /// text is not empty. Adapters that report an empty address are passed over.
        /// </summary>
        public string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            string macAddresses = string.Empty;

            foreach (NetworkInterface adapter in nics)
            {
                // Once a non-empty address is stored, this check fails for every later adapter, so
                // the first match wins.
                if (macAddresses == string.Empty) // only return MAC Address from first card  
                {
                    macAddresses = adapter.GetPhysicalAddress().ToString();
                }
            }
            return macAddresses;
        }

        /// <summary>
        /// Queries every instance of the given WMI class in root\CIMV2 and returns the property
        /// from the last instance enumerated. It returns an empty string when there are no
        /// instances or the value is null.
        /// </summary>
        public string GetComponent(string hwclass, string property)
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + hwclass);
            string value = "";
            foreach (ManagementObject mo in mos.Get())
            {

                // Each instance overwrites the previous one, so on a machine with two video
                // controllers only the second name is kept.
                value = Convert.ToString(mo[property]);
            }
            return value; // return result
        }

        /// <summary>
        /// Appends one line to a daily log file under the Logs folder beside the executable,
        /// creating the folder and the file on first use.
        /// </summary>
        public void WriteToFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The short date format depends on the culture, and replacing '/' with '_' keeps the
            // name valid for cultures that use slashes.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }

        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        

        /// <summary>
        /// Hides the window during Load, before it is first displayed.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Hides again because the window can still be displayed after Load. It then runs the
        /// blocking collection on the UI thread and closes, which ends the run.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            this.Hide();

            WriteToData();
            this.Close();
        }

        /// <summary>
        /// Releases designer components only on an explicit dispose, then defers to the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.VALTAVOUpdateService = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // VALTAVOUpdateService
            // 
            this.VALTAVOUpdateService.FormattingEnabled = true;
            this.VALTAVOUpdateService.Location = new System.Drawing.Point(1, 3);
            this.VALTAVOUpdateService.Name = "VALTAVOUpdateService";
            this.VALTAVOUpdateService.Size = new System.Drawing.Size(189, 160);
            this.VALTAVOUpdateService.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(120, 109);
            this.Controls.Add(this.VALTAVOUpdateService);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListBox VALTAVOUpdateService;
    }
}
