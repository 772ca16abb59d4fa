/*
 * Collects a mod's configured files and folders into a password-protected zip on the desktop and
 * can upload it to a report server. SetupModSettings must run first, because it adds the settings
 * that the constructor looks up; the constructor then points the Generate button at
 * HandleSettingsGenerateClicked. When a description is required, that click only opens a window,
 * which HandleDescriptionGui draws. The window's Generate button builds an outer zip holding the
 * encrypted archive plus a plain description; otherwise GenerateReport builds one encrypted zip at
 * once. After saving, a Yes answer checks the upload agreement and runs a ping before posting the
 * file as multipart form data and showing the server's JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Ionic.Zlib;
using MSCLoader;
using Newtonsoft.Json;
using UnityEngine;
using HutongGames.PlayMaker;

namespace BugReporter
{
    /// <summary>
    /// One instance serves one mod; its description window state and the two game-wide player flags
    /// are shared between the settings callback, the GUI method and ResetDescription.
    /// </summary>
    public class BugReporter
    {
        /// <summary>
        /// Found by ID in the constructor; the upload callbacks read agreeUpload's value as a bool
        /// at the moment Yes is pressed.
        /// </summary>
        Settings agreeUpload;
        Settings generateReport;

        Mod mod;
        /// <summary>
        /// Each Report adds its paths to the archive under its own name; only the list reference is
        /// stored, so changes made to the list later show up in the next archive built.
        /// </summary>
        List<Report> reports;

        /// <summary>
        /// Cached from mod.ID and sent as the modID form field on upload.
        /// </summary>
        string modID;

        string url => "http://" + host + "/" + script;
        /// <summary>
        /// Read once when the object is created; the BUGREPORTER_HOST environment variable, when
        /// set, replaces the default, and the ping uses this host alone.
        /// </summary>
        readonly string host = Environment.GetEnvironmentVariable("BUGREPORTER_HOST") ?? "msc-report.example";
        const string script = "report_upload.php";

        /// <summary>
        /// Set by the settings button and cleared by ResetDescription; HandleDescriptionGui draws
        /// nothing while it is false.
        /// </summary>
        bool descriptionGuiOpen = false;
        /// <summary>
        /// When false, the settings button builds a report at once with no description window.
        /// </summary>
        bool requireDescription = true;
        string reportDescription = "";
        /// <summary>
        /// Non-empty while a validation message is shown; HandleDescriptionGui clears it after
        /// about three seconds.
        /// </summary>
        string descriptionGuiErrorText = "";

        /// <summary>
        /// Set to true on every GUI call while the description window is open, and back to false by
        /// ResetDescription.
        /// </summary>
        FsmBool playerStop;
        FsmBool playerInMenu;

        /// <summary>
        /// Seconds the current validation message has been shown, summed from Time.deltaTime.
        /// </summary>
        float reportDescriptionErrorCounter = 0;

        /// <summary>
        /// This is the action the Generate button gets in SetupModSettings; the constructor
        /// replaces it, so this warning only appears if the button is pressed before a BugReporter
        /// exists for the mod.
        /// </summary>
        static void WorkAroundAction()
        {
            ModConsole.Warning("Please first enter the game before crreating a bug report!");
        }

        /// <summary>
        /// Throws when either setting is missing, so SetupModSettings must have been called for the
        /// same mod first; requireDescription chooses between the description window and immediate
        /// generation.
        /// </summary>
        public BugReporter(Mod mod, List<Report> reports, bool requireDescription = true)
        {
            this.mod = mod;
            this.reports = reports;
            this.requireDescription = requireDescription;

            this.modID = mod.ID;

            // Matches by the IDs SetupModSettings uses; the mod's other settings are skipped.
            foreach (Settings setting in Settings.Get(mod))
            {
                if (setting.ID == "BugReportUploadAgree") { agreeUpload = setting; continue; }
                if (setting.ID == "BugReportGenerate")
                {
                    generateReport = setting;
                    // This rebinding is what lets the settings button reach this instance.
                    generateReport.DoAction = HandleSettingsGenerateClicked;
                    continue;
                }
            }

            if (agreeUpload == null || generateReport == null)
            {
                throw new Exception("BugReporter buttons not setup using the SetupModSettings function");
            }

            // Looked up once here; HandleDescriptionGui and ResetDescription write them.
            playerStop = FsmVariables.GlobalVariables.FindFsmBool("PlayerStop");
            playerInMenu = FsmVariables.GlobalVariables.FindFsmBool("PlayerInMenu");

        }


        /// <summary>
        /// Sends one ICMP ping; a non-success status or any exception yields false.
        /// </summary>
        bool ServerReachable(string host)
        {
            using (Ping pingSender = new Ping())
            {
                try
                {
                    PingReply reply = pingSender.Send(host);
                    if (reply.Status == IPStatus.Success) { return true; }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// With a description required this only raises the flag; the report is built later, when
        /// the window's Generate button is pressed.
        /// </summary>
        void HandleSettingsGenerateClicked()
        {
            if (requireDescription)
            {
                descriptionGuiOpen = true;
                return;
            }
            GenerateReport();
        }

        /// <summary>
        /// Builds the nested archive with the description, then offers upload from the Yes answer
        /// of the message box.
        /// </summary>
        void GenerateReportWithDescription(string description)
        {

            // Six random bytes give eight Base64 characters with no padding; lowercasing, then
            // dropping characters outside the pattern ('+' and '/'), leaves at most eight
            // lowercase letters and digits, matching the "all lowercase" hint shown to the user.
            string pw = GenerateRandomString(6);
            pw = pw.ToLower();
            pw = Regex.Replace(pw, "[^a-zA-Z0-9_.]+", "");

            // Ticks elapsed since a fixed reference day, written in lowercase hex; this value is
            // both the report ID and the start of the file name.
            string reportID = (DateTime.Now.Ticks - new DateTime(2016, 1, 1).Ticks).ToString("x");

            var outputDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // For example ID 1a2b, mod ID MyMod and version 1.0 give the name
            // [1a2b]_MyMod_v1.0.zip on the desktop.
            var fileName = $"[{reportID}]_{mod.ID}_v{mod.Version}.zip";
            var outputPath = Path.Combine(outputDir, fileName);

            CreateZipWithDescription(outputPath, pw, description);

            ModUI.ShowYesNoMessage("Archive of Report has been saved to your desktop\n" +
                "Password: " + pw + " (all lowercase)\n" +
                "ID of report: " + reportID + "\n" +
                "Press Yes to upload to the server (You need to first agree to this in Mod Settings)\n", "Report saved to desktop", () =>
                {
                    // Read at the moment Yes is pressed, not when the archive was built.
                    if ((bool)agreeUpload.Value)
                    {
                        // Pings the bare host before posting; an unreachable host ends here
                        // without building a request.
                        if (!ServerReachable(host))
                        {
                            ModUI.ShowMessage("Server unreachable. Please check your internet connection");
                            return;
                        }

                        UploadReportToServer(reportID, mod.Version, outputPath);
                    }
                    else
                    {
                        ModUI.ShowMessage("You can only upload to the server after you have\n agreed to it by checking the checkbox above the Generate button");
                    }
                });
        }

        /// <summary>
        /// Without a description, the GUID is the report ID and the password keeps Base64's mixed
        /// case and any '+' or '/' characters, unlike the described path.
        /// </summary>
        void GenerateReport()
        {
            string pw = GenerateRandomString(6);
            string reportID = Guid.NewGuid().ToString();

            // The German general format has dots in the date, a space before the time and colons
            // in the time; the replacements turn these into dashes and an underscore, since
            // Windows file names cannot contain colons.
            string formattedDate = DateTime.Now.ToString("G", CultureInfo.CreateSpecificCulture("de-DE"));
            formattedDate = formattedDate.Replace(".", "-");
            formattedDate = formattedDate.Replace(" ", "_");
            formattedDate = formattedDate.Replace(":", "-");

            var outputDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var fileName = $"[{reportID}]_{mod.Version}_{formattedDate}.zip";
            var outputPath = Path.Combine(outputDir, fileName);

            // Encrypts every entry directly; no description is included.
            CreateZip(outputPath, pw);

            ModUI.ShowYesNoMessage("Archive of Report has been saved to your desktop\n" +
                "Password: " + pw + "\n" +
                "ID of report: " + reportID + "\n" +
                "Press Yes to upload to the server (You need to first agree to this in Mod Settings)\n", "Report saved to desktop", () =>
                {
                    if ((bool)agreeUpload.Value)
                    {
                        if (!ServerReachable(host))
                        {
                            ModUI.ShowMessage("Server unreachable. Please check your internet connection");
                            return;
                        }

                        UploadReportToServer(reportID, mod.Version, outputPath);
                    }
                    else
                    {
                        ModUI.ShowMessage("You can only upload to the server after you have\n agreed to it by checking the checkbox above the Generate button");
                    }
                });
        }

        /// <summary>
        /// Sends the archive with id, modVersion and modID form fields. An empty reply from
        /// HttpUploadFile stands for a failed request; otherwise the reply is parsed as JSON into
        /// error and success, and error wins when both are set.
        /// </summary>
        void UploadReportToServer(string id, string modVersion, string fileToUpload)
        {
            // Guards against the saved archive having been moved or deleted before Yes was
            // pressed.
            if (!File.Exists(fileToUpload))
            {
                ModUI.ShowMessage("File could not be found under: \n" + fileToUpload);
                return;
            }
            NameValueCollection nvc = new NameValueCollection();

            nvc.Add("id", id);
            nvc.Add("modVersion", modVersion);
            nvc.Add("modID", modID);

            string response = HttpUploadFile(url, fileToUpload, "file", "application/json", nvc);
            ReportResponse serverResponse = new ReportResponse();

            if (response == "")
            {
                serverResponse.error = "Server response was empty. Something went wrong with the connection.\n Please try again at a later time";
            }
            else
            {
                try
                {
                    // Every occurrence of the text Array and every backslash is removed before
                    // parsing, including any inside the message strings.
                    response = response.Replace("Array", "");
                    response = response.Replace(@"\", "");
                    serverResponse = JsonConvert.DeserializeObject<ReportResponse>(response);
                }
                catch (Exception ex)
                {
                    // A parse failure becomes the error text, so it is shown the same way as a
                    // server error.
                    serverResponse.error = "Something went wrong while trying to deserialize the server response\n Exception: " + ex.Message;
                }
            }

            if (serverResponse.error != "")
            {
                ModUI.ShowMessage(serverResponse.error);
                return;
            }

            // With both fields empty, nothing is shown.
            if (serverResponse.success != "")
            {
                ModUI.ShowMessage(serverResponse.success);
            }
        }


        /// <summary>
        /// Must be called from an OnGUI callback, since it uses GUILayout; it draws only while the
        /// window is open. screenPercent sizes the window: at 50 on 1920x1080 the area is 960x540
        /// placed at x 480, centred horizontally, 40 pixels from the top.
        /// </summary>
        public void HandleDescriptionGui(int screenPercent = 50)
        {
            if (requireDescription && descriptionGuiOpen)
            {
                // Written on every call while open, so the player stays stopped even if other code
                // resets these flags in between.
                playerStop.Value = true;
                playerInMenu.Value = true;
                float screenFraction = screenPercent / 100.0f;
                int screenWidth = (int)(Screen.width * screenFraction);
                int screenHeight = (int)(Screen.height * screenFraction);

                GUIStyle errorStyle = new GUIStyle(GUI.skin.GetStyle("label"));
                GUIStyle textAreaStyle = new GUIStyle(GUI.skin.GetStyle("textArea"));
                GUIStyle buttonStyle = new GUIStyle(GUI.skin.GetStyle("button"));
                GUIStyle labelStyle = new GUIStyle(GUI.skin.GetStyle("label"));

                buttonStyle.fontSize = 20;
                labelStyle.fontSize = 20;
                textAreaStyle.fontSize = 20;
                textAreaStyle.padding = new RectOffset(20, 20, 20, 20);

                GUILayout.BeginArea(new Rect(screenWidth / 2, 40, screenWidth, screenHeight));

                GUILayout.BeginVertical("BugReporter Description (required)", "window", GUILayout.ExpandHeight(true));

                // The counter grows by Time.deltaTime on each call until the sum passes 3; then
                // message and counter are cleared, and the label is still drawn on that call with
                // empty text.
                if (descriptionGuiErrorText != "")
                {
                    reportDescriptionErrorCounter += Time.deltaTime;
                    if (reportDescriptionErrorCounter > 3)
                    {
                        reportDescriptionErrorCounter = 0;
                        descriptionGuiErrorText = "";
                    }
                    GUILayout.Label(descriptionGuiErrorText, errorStyle);
                }

                // 70 pixels are kept for the title, spacing and buttons, and 20 more while a
                // message shows: a height of 540 gives a 470 or 450 pixel text area.
                int availableHeight = screenHeight - 70;
                if (descriptionGuiErrorText != "") { availableHeight -= 20; }

                GUILayout.Space(5);
                // The text area caps input at 2000 characters.
                reportDescription = GUILayout.TextArea(reportDescription, 2000, textAreaStyle, GUILayout.Height(availableHeight));
                GUILayout.Space(5);

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Cancel", buttonStyle, GUILayout.Height(30)))
                {
                    ResetDescription();
                }

                if (GUILayout.Button("Generate", buttonStyle, GUILayout.Height(30)))
                {
                    // Shorter descriptions keep the window open with a message; with 75 or more
                    // characters the report is built, then the window is closed and cleared.
                    if (reportDescription.Length < 75)
                    {
                        descriptionGuiErrorText = "Please enter atleast 75 characters";
                    }
                    else
                    {
                        GenerateReportWithDescription(reportDescription);
                        ResetDescription();
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.EndArea();
            }
        }

        /// <summary>
        /// Closes the window, discards the typed text and any message, and releases both player
        /// flags; used by Cancel and after a successful Generate.
        /// </summary>
        private void ResetDescription()
        {
            descriptionGuiOpen = false;
            reportDescription = "";
            descriptionGuiErrorText = "";

            playerStop.Value = false;
            playerInMenu.Value = false;
        }

        /// <summary>
        /// Writes a multipart/form-data body by hand: one part per form field, then the file part,
        /// then the closing boundary. Returns the response body, or an empty string when getting or
        /// reading the response throws; exceptions while opening the request stream or the file are
        /// not caught here.
        /// </summary>
        string HttpUploadFile(string url, string file, string paramName, string contentType, NameValueCollection nvc)
        {

            string responseFromServer = "";
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each delimiter is CRLF, two dashes, the boundary and CRLF; the first one's leading
            // CRLF comes before any part.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");


            System.Net.WebRequest request = System.Net.WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" +
            boundary;
            request.Method = "POST";
            request.Credentials = CredentialCache.DefaultCredentials;
            Stream requestStream = request.GetRequestStream();

            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            // Each field part starts with a delimiter and holds the disposition header, a blank
            // line and the UTF-8 value.
            foreach (string key in nvc.Keys)
            {
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                requestStream.Write(formitembytes, 0, formitembytes.Length);
            }
            requestStream.Write(boundarybytes, 0, boundarybytes.Length);

            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            // The full local path is sent as the filename.
            string header = string.Format(headerTemplate, paramName, file, contentType);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            requestStream.Write(headerbytes, 0, headerbytes.Length);

            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            // Copies the file into the request in 4096-byte chunks.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
            }

            fileStream.Close();

            // The closing delimiter ends with two extra dashes to mark the last part.
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(trailer, 0, trailer.Length);

            try
            {
                // Closing the stream finishes the body before the response is requested; an error
                // while closing is ignored.
                requestStream.Close();
            }
            catch (Exception ex) { }
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                responseFromServer = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception ex)
            {
                responseFromServer = "";
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }
            finally
            {
                request = null;
            }
            return responseFromServer;
        }



        /// <summary>
        /// Must be called for the mod before a BugReporter is created for it, since it adds the
        /// checkbox and button whose IDs the constructor requires; the order of the calls sets the
        /// order shown in the settings.
        /// </summary>
        public static void SetupModSettings(Mod mod)
        {
            Settings agreeUpload = new Settings("BugReportUploadAgree", "Agree to upload to server", false);

            Settings generateReport = new Settings("BugReportGenerate", "Generate", WorkAroundAction);

            Settings openWebsite = new Settings("ReportRequestWebsite", "Open Website", OpenReportRequestWebsite);

            Settings.AddHeader(mod, "Bug Reporter <color=blue>by MelveTec</color>", Color.red, Color.white);
            Settings.AddButton(mod, openWebsite, "Open Website for getting an uploaded report");

            Settings.AddCheckBox(mod, agreeUpload);
            Settings.AddText(mod, $"Tick this to <b>allow uploading</b> to the server after creation\n" +
                $"The report is <b>automatically deleted after 7 days</b>\n" +
                $"The report is <b>password protected and you have the only password</b>\n");

            Settings.AddButton(mod, generateReport, "Generate Report");

            Settings.AddText(mod, $"This will generate a zip archive on your desktop\n" +
                $"Zip archive is <b>encrypted and password protected</b>\n" +
                $"<b>Optionally</b> upload it to the server after creation\n" +
                $"<b>You have to send</b> the mod maker your id and password (private message)\n");
            Settings.AddText(mod, "<color=red>If the mod creator is somehow abusing this system\n" +
                "Or adding private/sensitive files to the report</color>\n" +
                "<color=red>Please report this to</color> <size=20><color=white>MelveTec</color> <color=red>on</color> <color=white>racedepartment.com</color></size>");
        }

        /// <summary>
        /// Returns Base64 of length random bytes from the cryptographic generator, four characters
        /// per started group of three bytes: 6 bytes give 8 characters.
        /// </summary>
        string GenerateRandomString(int length)
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] data = new byte[length];
            rng.GetBytes(data);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Opens the report request page through the system's default handler.
        /// </summary>
        static void OpenReportRequestWebsite()
        {
            Process.Start("https://msc-reporter.example/");
        }

        /// <summary>
        /// Builds an unencrypted outer zip with two entries: report.zip, an AES-256 encrypted zip
        /// built in memory from all reports under a Report folder, and description.txt with the
        /// description as UTF-8, readable without the password.
        /// </summary>
        void CreateZipWithDescription(string filePath, string password, string description)
        {
            using (var zip = new ZipFile())
            {
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level9;

                using (MemoryStream inMemoryStream = new MemoryStream())
                {
                    using (var memoryzip = new ZipFile())
                    {
                        memoryzip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level9;
                        memoryzip.Encryption = EncryptionAlgorithm.WinZipAes256;
                        memoryzip.Password = password;

                        string root = "Report";

                        foreach (var report in reports)
                        {
                            // index numbers a report's directories only when it lists more than
                            // one path: a report named logs with two directories gives
                            // Report/logs0 and Report/logs1, with one it gives Report/logs.
                            int index = 0;
                            foreach (var file in report.files)
                            {
                                if (report.directory)
                                {
                                    if (report.files.Length > 1)
                                    {
                                        memoryzip.AddDirectory(file, Path.Combine(root, report.name + index.ToString()));
                                        index++;
                                    }
                                    else
                                    {
                                        memoryzip.AddDirectory(file, Path.Combine(root, report.name));
                                    }
                                }
                                else
                                {
                                    // A plain file goes into the folder named after the report and
                                    // keeps its own file name, so all files of one report share
                                    // that folder.
                                    memoryzip.AddFile(file, Path.Combine(root, report.name));
                                }
                            }
                        }
                        // Saving into memory lets the encrypted archive become a single entry of
                        // the outer zip.
                        memoryzip.Save(inMemoryStream);
                    }

                    zip.AddEntry("report.zip", inMemoryStream.ToArray());

                    byte[] descriptionBytes = Encoding.UTF8.GetBytes(description);

                    zip.AddEntry("description.txt", descriptionBytes);
                    zip.Save(filePath);
                }
            }
        }
        /// <summary>
        /// Same layout without the Report root folder or a description, with the password set on
        /// every entry of the single zip.
        /// </summary>
        void CreateZip(string filePath, string password)
        {
            using (var zip = new ZipFile())
            {
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level9;
                zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                zip.Password = password;

                foreach (var report in reports)
                {
                    int index = 0;
                    foreach (var file in report.files)
                    {
                        if (report.directory)
                        {
                            if (report.files.Length > 1)
                            {
                                zip.AddDirectory(file, report.name + index.ToString());
                                index++;
                            }
                            else
                            {
                                zip.AddDirectory(file, report.name);
                            }
                        }
                        else
                        {
                            zip.AddFile(file, report.name);
                        }
                    }
                }
                zip.Save(filePath);
            }
        }
    }
}
