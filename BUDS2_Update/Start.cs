/*
 * Runs a one-shot startup sequence for an updater window. When the form's timer first fires, it
 * posts this machine's hardware string and installed build to a license server, saves each
 * returned license as a file under the user profile, then asks a data server for the newest build
 * number. The first command-line argument picks what follows: "Launcher" checks quietly and starts
 * the main executable unless an update was accepted, while any other argument, or none, reports
 * the result to the user and exits. Accepting an update downloads an installer with retries, runs
 * it and exits. Server URLs come from app settings read in the constructor, and every step writes
 * to a log file beside the assembly.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BUDS2
{
    public partial class Start : Form
    {
        /// <summary>
        /// Shape of the data server's JSON reply. The property names are lowercase because
        /// System.Text.Json matches names case-sensitively by default, so they must equal the JSON
        /// keys. Callers act only on status "0", and value carries the build number as a string.
        /// </summary>
        public class DataServerResponse
        {
            public string status { get; set; }
            public string value { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Shape of the license server's JSON reply: a status string plus an array of email/license
        /// pairs, each written to its own file when status is "0".
        /// </summary>
        public class LicenseServerResponse
        {
            public string status { get; set; }
            public License[] licenses { get; set; }
        }

        public class License
        {
            public string email { get; set; }
            public string license { get; set; }
        }

        /// <summary>
        /// Server and download addresses, loaded once in the constructor from app settings; a
        /// missing key leaves the field null.
        /// </summary>
        private string data_server_url;
        private string license_server_url;
        private string download_url;

        /// <summary>
        /// Command-line arguments kept for license_update, which checks only the first element, for
        /// an exact "Launcher".
        /// </summary>
        public string[] arguments;

        /// <summary>
        /// InitializeComponent must run first because it creates lbl_text, which is cleared here.
        /// The designer enables timer1 with a 1000 ms interval, so the startup sequence begins
        /// about a second after the form starts running.
        /// </summary>
        public Start(string[] args)
        {
            InitializeComponent();
            arguments = args;
            data_server_url = ConfigurationManager.AppSettings["data_server_url"];
            license_server_url = ConfigurationManager.AppSettings["license_server_url"];
            download_url = ConfigurationManager.AppSettings["download_url"];
            lbl_text.Text = "";
        }

        /// <summary>
        /// Appends one line (long date, long time, message) to the update log in a logs folder,
        /// creating the folder when missing. Every exception is swallowed, so a failed log write
        /// never stops an update or launch step.
        /// </summary>
        public void LogWrite(string logMessage)
        {
            try
            {
                // The folder is resolved from the executing assembly's location rather than the
                // working directory, so the log lands beside the updater however it was started.
                DirectoryInfo logfolder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\logs");
                if (!logfolder.Exists)
                {
                    logfolder.Create();
                }

                using (StreamWriter w = File.AppendText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\logs\\BUDS2_Update.log"))
                {
                    w.WriteLine("{0} {1} - {2}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), logMessage);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// First step of the startup sequence, entered from timer1_Tick. It reports this machine to
        /// the license server, stores any returned licenses, then hands off to one of the two
        /// update checks. Failures in the license step are logged and do not prevent the update
        /// check that follows.
        /// </summary>
        private async Task license_update()
        {
            lbl_text.Text = "Checking BUDS2 update";
            LogWrite("License Update");

            // Update license
            string URL = license_server_url;
            WebClient webClient = new WebClient();
            // Form fields posted to the license server. managerversion is fixed, and currentbuild
            // is appended below only when build.txt parses, so a missing or non-numeric file sends
            // the request without it.
            NameValueCollection PostData = new NameValueCollection
            {
                { "action", "update" },
                { "hardwareid", _GetHashCode() },
                { "managerversion", "noversion" }
            };
            LogWrite("Hardware: " + PostData["hardwareid"]);

            // Reading Build Number
            try
            {
                int current_build_number = 0;
                using (StreamReader sr = new StreamReader(Path.GetDirectoryName(Application.ExecutablePath) + "\\build.txt"))
                {
                    // Only the first line is read; for example, a first line of "120" posts
                    // currentbuild=120. A null line or text that is not an integer throws and is
                    // logged by the catch below.
                    current_build_number = int.Parse(sr.ReadLine());
                }
                PostData.Add("currentbuild", current_build_number.ToString());
            }
            catch (Exception ex)
            {
                LogWrite("Error (Exception): " + ex.Message);
            }

            try
            {
                // Posts the fields as a form body and decodes the reply as UTF-8. An empty reply
                // skips the license step without logging an error.
                byte[] responseBytes = await webClient.UploadValuesTaskAsync(URL, "POST", PostData);
                string responsefromserver = Encoding.UTF8.GetString(responseBytes);

                if (responsefromserver != null && responsefromserver != "")
                {
                    LicenseServerResponse serverResponse = null;
                    try
                    {
                        serverResponse = JsonSerializer.Deserialize<LicenseServerResponse>(responsefromserver);

                        if (serverResponse != null)
                        {
                            LogWrite("License server response status: " + serverResponse.status);
                            // Only status "0" writes licenses; any other status is logged and
                            // otherwise ignored.
                            if (serverResponse.status == "0")
                            {
                                // Ensures the license folder and its numbered subfolder exist. If
                                // the parent exists, only the subfolder is created when missing;
                                // otherwise both are created.
                                DirectoryInfo appData = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\bratetro_license");
                                if (appData.Exists)
                                {
                                    DirectoryInfo licenseData = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\bratetro_license\\1774927149");
                                    if (!licenseData.Exists)
                                    {
                                        licenseData.Create();
                                    }
                                }
                                else
                                {
                                    appData.Create();
                                    appData.CreateSubdirectory("1774927149");
                                }

                                string licenseFolder = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\bratetro_license\\1774927149");
                                // Each entry becomes license_<email>.xml.bin in that folder,
                                // overwriting any file already there for the same email. A null
                                // licenses array throws here and is logged by the generic handler
                                // below.
                                foreach (License license in serverResponse.licenses)
                                {
                                    string file_email = license.email;
                                    string licensePath = Path.GetFullPath(licenseFolder + "\\license_" + file_email + ".xml.bin");
                                    // GetFullPath resolves any separators or parent-directory
                                    // segments inside the email. If the result no longer sits
                                    // directly in the license folder, the entry is skipped, so
                                    // every written file stays inside that folder. The comparison
                                    // ignores case, as Windows paths do.
                                    if (!string.Equals(Path.GetDirectoryName(licensePath), licenseFolder, StringComparison.OrdinalIgnoreCase))
                                    {
                                        LogWrite("License license_" + file_email + ".xml.bin skipped: invalid file name");
                                        continue;
                                    }
                                    File.WriteAllText(licensePath, license.license);
                                    LogWrite("License license_" + file_email + ".xml.bin updated");
                                }
                            }
                        }
                        else
                        {
                            LogWrite("License server response error");
                        }
                    }
                    catch (ArgumentNullException ex)
                    {
                        LogWrite("Error (ArgumentNullException): " + ex.Message);
                    }
                    catch (JsonException ex)
                    {
                        LogWrite("Error (JsonException): " + ex.Message);
                    }
                    catch (NotSupportedException ex)
                    {
                        LogWrite("Error (NotSupportedException): " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        LogWrite("Error (Exception): " + ex.Message);
                    }
                }
            }
            catch (WebException ex)
            {
                LogWrite("Error (WebException): " + ex.Message);
            }
            catch (Exception ex)
            {
                LogWrite("Error (Exception): " + ex.Message);
            }
            finally
            {
                // The client is disposed on every path, including after an exception.
                webClient.Dispose();
            }
            LogWrite("----------------");

            // Start application
            try
            {
                // The dispatch runs whether or not the license step succeeded. Only an exact first
                // argument of "Launcher" selects the quiet launcher path; any other first
                // argument, or none, takes the interactive check.
                if (arguments.Length > 0)
                {
                    if (arguments[0] == "Launcher")
                    {
                        await check_update_launcher();
                    }
                    else
                    {
                        await check_update();
                    }
                }
                else
                {
                    await check_update();
                }
            }
            catch (Exception ex)
            {
                LogWrite("Error (Exception): " + ex.Message);
            }
        }

        /// <summary>
        /// Launcher path: asks the data server for the newest build and compares it with build.txt.
        /// The main executable is started unless the user accepted an update. A failed request, an
        /// unreadable build.txt, a non-numeric server value or a declined prompt therefore all
        /// still lead to a launch.
        /// </summary>
        private async Task check_update_launcher()
        {
            // Set before update runs, so once the user accepts, the launch block at the end is
            // skipped even if the download then fails.
            bool update_control = false;
            LogWrite("Check Update Launcher");

            string URL = data_server_url;
            WebClient webClient = new WebClient();
            // Same request as in check_update: action=get with parameter=build_number, answered in
            // the DataServerResponse shape.
            NameValueCollection PostData = new NameValueCollection
            {
                { "action", "get" },
                { "parameter", "build_number" }
            };
            try
            {
                byte[] responseBytes = await webClient.UploadValuesTaskAsync(URL, "POST", PostData);
                string responsefromserver = Encoding.UTF8.GetString(responseBytes);

                if (responsefromserver != null && responsefromserver != "")
                {
                    DataServerResponse serverResponse = null;
                    try
                    {
                        serverResponse = JsonSerializer.Deserialize<DataServerResponse>(responsefromserver);

                        if (serverResponse != null)
                        {
                            string status = serverResponse.status;
                            LogWrite("Update server response status: " + serverResponse.status);
                            if (status == "0")
                            {
                                int current_build_number = 0;
                                int update_build_number = 0;

                                // Reading Build Number
                                try
                                {
                                    using (StreamReader sr = new StreamReader(Path.GetDirectoryName(Application.ExecutablePath) + "\\build.txt"))
                                    {
                                        current_build_number = int.Parse(sr.ReadLine());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogWrite("Error (Exception): " + ex.Message);
                                }

                                // A non-numeric value throws here. The generic catch below logs
                                // it, and the launch still happens because update_control is still
                                // false.
                                update_build_number = int.Parse(serverResponse.value);
                                LogWrite("Current build: " + current_build_number.ToString());
                                LogWrite("Update build: " + update_build_number.ToString());

                                // A zero build means build.txt was missing or unreadable, so no
                                // prompt is shown and the method goes straight to launching.
                                // Example: build.txt holding 120 with a server value of 125
                                // prompts the user; a server value of 120 or less does not.
                                if (current_build_number > 0)
                                {
                                    if (update_build_number > current_build_number)
                                    {
                                        DialogResult result = MessageBox.Show("A new version of BUDS2 is available. Would you like to upgrade now?", "BUDS2 Update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                                        if (result == DialogResult.Yes)
                                        {
                                            LogWrite("User accept update");
                                            update_control = true;
                                            // Once update returns, whether it started the
                                            // installer or reported a download error, the
                                            // application exits.
                                            await update();
                                            Application.Exit();
                                        }
                                        else
                                        {
                                            LogWrite("User cancel update");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogWrite("Update server response error");
                        }
                    }
                    catch (ArgumentNullException ex)
                    {
                        LogWrite("Error (ArgumentNullException): " + ex.Message);
                    }
                    catch (JsonException ex)
                    {
                        LogWrite("Error (JsonException): " + ex.Message);
                    }
                    catch (NotSupportedException ex)
                    {
                        LogWrite("Error (NotSupportedException): " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        LogWrite("Error (Exception): " + ex.Message);
                    }
                }
            }
            catch (WebException ex)
            {
                LogWrite("Error (WebException): " + ex.Message);
            }
            catch (Exception ex)
            {
                LogWrite("Error (Exception): " + ex.Message);
            }
            finally
            {
                webClient.Dispose();
            }

            if (!update_control)
            {
                LogWrite("Launch BUDS2");
                try
                {
                    // Starts the executable beside this one, with that folder as its working
                    // directory, and Application.Exit then closes the updater. A start failure is
                    // logged, and the updater still exits below.
                    Process BUDS2 = new Process();
                    BUDS2.StartInfo.FileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\BUDS2.exe";
                    BUDS2.StartInfo.UseShellExecute = false;
                    BUDS2.StartInfo.RedirectStandardOutput = false;
                    BUDS2.StartInfo.CreateNoWindow = false;
                    BUDS2.StartInfo.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                    BUDS2.Start();
                    Application.Exit();
                }
                catch (Exception ex)
                {
                    LogWrite("Error (Exception): " + ex.Message);
                }
                LogWrite("----------------");
                Application.Exit();
            }
        }

        /// <summary>
        /// Interactive path: makes the same request and comparison as check_update_launcher, but
        /// shows the outcome to the user instead of launching anything. It ends by exiting the
        /// application.
        /// </summary>
        private async Task check_update()
        {
            LogWrite("Check Update");

            string URL = data_server_url;
            WebClient webClient = new WebClient();
            NameValueCollection PostData = new NameValueCollection
            {
                { "action", "get" },
                { "parameter", "build_number" }
            };
            try
            {
                byte[] responseBytes = await webClient.UploadValuesTaskAsync(URL, "POST", PostData);
                string responsefromserver = Encoding.UTF8.GetString(responseBytes);

                if (responsefromserver != null && responsefromserver != "")
                {
                    DataServerResponse serverResponse = null;
                    try
                    {
                        serverResponse = JsonSerializer.Deserialize<DataServerResponse>(responsefromserver);

                        if (serverResponse != null)
                        {
                            string status = serverResponse.status;
                            LogWrite("Update server response status: " + serverResponse.status);
                            if (status == "0")
                            {
                                int current_build_number = 0;
                                int update_build_number = 0;

                                // Reading Build Number
                                try
                                {
                                    using (StreamReader sr = new StreamReader(Path.GetDirectoryName(Application.ExecutablePath) + "\\build.txt"))
                                    {
                                        current_build_number = int.Parse(sr.ReadLine());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogWrite("Error (Exception): " + ex.Message);
                                }

                                update_build_number = int.Parse(serverResponse.value);
                                LogWrite("Current build: " + current_build_number.ToString());
                                LogWrite("Update build: " + update_build_number.ToString());

                                // Here a zero build shows a reinstall message instead of
                                // continuing silently. For example, a missing build.txt leaves
                                // current_build_number at 0, whatever the server returns.
                                if (current_build_number > 0)
                                {
                                    // The prompt appears only when the server build is strictly
                                    // greater; equal or lower builds get the no-new-version
                                    // message.
                                    if (update_build_number > current_build_number)
                                    {
                                        DialogResult result = MessageBox.Show("A new version of BUDS2 is available. Would you like to upgrade now?", "BUDS2 Update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                                        if (result == DialogResult.Yes)
                                        {
                                            LogWrite("User accept update");
                                            // After update returns, control falls through to the
                                            // exit at the end of the method.
                                            await update();
                                        }
                                        else
                                        {
                                            LogWrite("User cancel update");
                                            Application.Exit();
                                        }
                                    }
                                    else
                                    {
                                        MessageBox.Show("There is no new version of BUDS2 available.", "BUDS2 Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    }
                                }
                                else
                                {
                                    MessageBox.Show("It was not possible to determine the current version. Reinstall BUDS2 or contact your provider.", "BUDS2 Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                }
                            }
                        }
                        else
                        {
                            LogWrite("Update server response error");
                        }
                    }
                    catch (ArgumentNullException ex)
                    {
                        LogWrite("Error (ArgumentNullException): " + ex.Message);
                    }
                    catch (JsonException ex)
                    {
                        LogWrite("Error (JsonException): " + ex.Message);
                    }
                    catch (NotSupportedException ex)
                    {
                        LogWrite("Error (NotSupportedException): " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        LogWrite("Error (Exception): " + ex.Message);
                    }
                }
            }
            catch (WebException ex)
            {
                // Only web errors are caught at this level. Other exceptions from the request
                // leave the method and are logged by the try around the dispatch in
                // license_update.
                LogWrite("Error (WebException): " + ex.Message);
            }
            finally
            {
                webClient.Dispose();
            }

            LogWrite("----------------");
            Application.Exit();
        }

        /// <summary>
        /// Downloads the installer under a temporary .download name, renames it to the setup
        /// executable, and starts it after the user confirms. Only a WebException triggers a retry.
        /// Any other exception, including a file error during the rename, is reported by the outer
        /// catch as a general update error.
        /// </summary>
        public async Task update()
        {
            try
            {
                LogWrite("Start Update");

                // The download folder comes from app settings and is created when missing.
                string DownloadPath = ConfigurationManager.AppSettings["download_path"];
                if (!Directory.Exists(DownloadPath))
                {
                    Directory.CreateDirectory(DownloadPath);
                }

                progress_download.Visible = true;

                bool downloaded = false;
                lbl_text.Text = "Downloading update";

                int retry = 0;
                // retry is incremented before each attempt, so attempts are logged as 1 to 4. The
                // loop stops at the first success or after the fourth failure.
                while (!downloaded && retry < 4)
                {
                    try
                    {
                        LogWrite("Download update retry: " + (++retry).ToString());
                        using (WebClient client = new WebClient())
                        {
                            // The progress handler drives the bar made visible above; the
                            // completed handler resets it to 0 before the next attempt or the end.
                            client.DownloadProgressChanged += (s, e) => progress_download.Value = e.ProgressPercentage;
                            client.DownloadFileCompleted += (s, e) => progress_download.Value = 0;
                            // Because the file is written under a .download name, a partial file
                            // never carries the executable name. If every attempt fails, it is
                            // deleted below.
                            await client.DownloadFileTaskAsync(download_url, DownloadPath + "\\BUDS2_Setup.download");
                        }
                        downloaded = true;
                    }
                    catch (WebException)
                    {
                        downloaded = false;
                    }
                }
                progress_download.Visible = false;

                if (downloaded)
                {
                    LogWrite("Update downloaded");
                    lbl_text.Text = "Start updating BUDS2";
                    DialogResult result = MessageBox.Show("Update downloaded. Click OK and wait for the update installer to open and then follow the installer steps.", "BUDS2 Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                    if (result == DialogResult.OK)
                    {
                        LogWrite("Update starting");
                        LogWrite("----------------");

                        // File.Move throws when the destination already exists, so an installer
                        // left from an earlier run is deleted first.
                        if (File.Exists(DownloadPath + "\\BUDS2_Setup.exe")) {
                            File.Delete(DownloadPath + "\\BUDS2_Setup.exe");
                        }
                        File.Move(DownloadPath + "\\BUDS2_Setup.download", DownloadPath + "\\BUDS2_Setup.exe");

                        Process BUDS2_Setup = new Process();
                        BUDS2_Setup.StartInfo.FileName = DownloadPath + "\\BUDS2_Setup.exe";
                        BUDS2_Setup.StartInfo.UseShellExecute = false;
                        BUDS2_Setup.StartInfo.RedirectStandardOutput = false;
                        BUDS2_Setup.StartInfo.CreateNoWindow = false;
                        BUDS2_Setup.StartInfo.WorkingDirectory = DownloadPath;
                        BUDS2_Setup.Start();

                        // The updater exits right after starting the installer, leaving the
                        // installer running on its own.
                        Application.Exit();
                    }
                }
                else
                {
                    // After the fourth failed attempt, any partial download is removed before the
                    // error is shown and logged.
                    if (File.Exists(DownloadPath + "\\BUDS2_Setup.download"))
                    {
                        File.Delete(DownloadPath + "\\BUDS2_Setup.download");
                    }
                    MessageBox.Show("Update download error. Please try again later, download update from website or contact the provider.", "BUDS2 Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LogWrite("Update download error");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update error. Please try again later, download update from website or contact the provider.", "BUDS2 Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                LogWrite("Error (Exception): " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the hardware identifier sent to the license server. It concatenates, in order,
        /// every BIOS serial number, every processor ID, the DNS host name and every baseboard
        /// serial number, with no separator and no hashing. The order matters: changing it changes
        /// the string the server receives for the same machine.
        /// </summary>
        private string _GetHashCode()
        {
            string serial = "";

            ManagementObjectSearcher biosSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_BIOS"));
            foreach (ManagementObject biosObject in biosSearcher.Get())
                serial += biosObject["SerialNumber"].ToString();

            ManagementObjectSearcher processorSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_Processor"));
            foreach (ManagementObject processorObject in processorSearcher.Get())
                serial += processorObject["ProcessorID"].ToString();

            var hostName = Dns.GetHostName();
            serial += hostName;

            ManagementObjectSearcher baseboardSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_BaseBoard"));
            foreach (ManagementObject baseboardObject in baseboardSearcher.Get())
                serial += baseboardObject["SerialNumber"].ToString();

            return serial;
        }

        /// <summary>
        /// Stops the timer first, so the sequence runs only once. license_update is started without
        /// being awaited, so the handler returns at once and the async steps continue through the
        /// form's message loop.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
            license_update();
        }
    }
}
