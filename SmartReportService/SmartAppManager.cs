/*
 * A Windows service that, on a fixed timer, pulls this store's print queue from the SmartPaper
 * API, renders each queued page as an image and sends it to a locally installed printer. On each
 * timer tick, the service reloads the registry configuration into spc and calls GetPrintQueue. For
 * every row, GetPrintQueue checks the printer, captures its status, calls PrintFile and, if that
 * succeeds, reports the status back with UpdatePrintQueue. PrintFile decodes the row's background
 * image, overlays caption text, field values, pen strokes and keyboard entries through the Draw
 * helpers, and saves a PNG under TempImages beside the assembly, optionally with a PDF copy and a
 * grayscale version, before handing the file to Print. Print and its PrintPage handler share the
 * _sourceFile field, and DeleteFiles prunes TempImages by age after each queue pass.
 */
using System;
using NLog;
using System.Net;
using System.Text;
using System.IO;
using System.Net.NetworkInformation;
using System.Data;
using Newtonsoft.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Drawing.Printing;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SmartReportService
{
    /// <summary>
    /// The ServiceName is set in InitializeComponent, and all queue work runs in thread-pool timer
    /// callbacks started from OnStart.
    /// </summary>
    public class SmartAppManager : ServiceBase
    {
        #region Variables Declaration

        /// <summary>
        /// This guard flag is set for the duration of one objtimer_Elapsed pass. A tick that finds
        /// it true skips the queue work and only logs the start and end messages.
        /// </summary>
        private bool IsProcessing = false;
        /// <summary>
        /// This is the image file currently being printed. Print sets it before calling
        /// PrintDocument.Print, and the PrintPage handler reopens the file from here, so the two
        /// must run in that order for one job at a time.
        /// </summary>
        FileInfo _sourceFile;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This native call is used only by checkInternet. It reports whether wininet sees a
        /// connection, and the out description value is discarded by that caller.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// The periodic timer is created in OnStart. Keeping it in a field keeps it reachable so it
        /// goes on firing, and OnStop disposes it.
        /// </summary>
        System.Threading.Timer IntervalTimer;

        /// <summary>
        /// Holds the registry-backed settings: user name, store code and name, machine code and
        /// storage path. Every tick replaces it with a fresh instance, so registry edits take
        /// effect without restarting the service.
        /// </summary>
        SmartAppConfig spc;

        /// <summary>
        /// This designer container is created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #endregion

        #region Default function

        /// <summary>
        /// Constructor => Initialize Component and Retrieve the config data
        /// </summary>
        public SmartAppManager()
        {
            // Any failure here, including one from reading the registry, is only logged, so the
            // service object is still constructed. The first timer tick builds a new
            // SmartAppConfig in any case.
            try
            {
                InitializeComponent();
                spc = new SmartAppConfig();
                spc.GetRegistryData();
            }
            catch (Exception ex) { Logger.Error("Exception at InitializeComponent: " + ex.Message + ". Inner exception: " + ex.InnerException?.Message); }
        }

        #endregion

        #region OnStart - OnStop

        /// <summary>
        /// On Start function. Start the services
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.Info("SmartReportManager Started");
                Logger.Info("SmartReportManager replaced by Pharmacy Support tool");
                // The interval setting is read as whole seconds and used as both the first delay
                // and the period. For example, "60" runs the first tick 60 seconds after start and
                // then every 60 seconds. A non-numeric value throws and is logged, and no timer is
                // created.
                TimeSpan ts = new TimeSpan(0, 0, Convert.ToInt32(ConfigurationManager.AppSettings["interval"]));
                // System.Threading.Timer runs objtimer_Elapsed on thread-pool threads, so a
                // callback can arrive while the previous one is still running; the IsProcessing
                // check decides whether it does any work.
                IntervalTimer = new System.Threading.Timer(objtimer_Elapsed, null, ts, ts);
                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.REPORT_SERVICE_START_SUCCESS);
            }
            catch (Exception ex) { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.REPORT_SERVICE_START_FAIL + " " + ex.Message); }
        }

        /// <summary>
        /// On Stop function. Stop the services
        /// </summary>
        protected override void OnStop()
        {
            // The null-conditional call covers the case where OnStart failed before the timer was
            // created.
            IntervalTimer?.Dispose();
            Logger.Info("SmartReportManager service Stopped.");
        }

        #endregion

        #region Timer

        /// <summary>
        /// Running in interval. Get and distribute the print queue
        /// </summary>
        /// <param name="sender"></param>
        public void objtimer_Elapsed(object sender)
        {
            // The sender argument is the null state object passed when the timer was built.
            Logger.Info("STEP1 SmartReportManager Print Queue Processing Started");
            if (!IsProcessing)
            {
                IsProcessing = true;
                try
                {
                    Logger.Info("STEP2 SmartReportManager Print Queue Processing | Process.GetProcessesByName(\"UploadPenData\") = " + System.Diagnostics.Process.GetProcessesByName("UploadPenData").Length);
                    // The whole tick is skipped whenever any process named UploadPenData is
                    // running. Each GetProcessesByName call takes its own snapshot, so the logged
                    // counts and the checked count can differ.
                    if (System.Diagnostics.Process.GetProcessesByName("UploadPenData").Length == 0)
                    {
                        Logger.Info("STEP3 SmartReportManager Print Queue Processing | Process.GetProcessesByName(\"UploadPenData\") = " + System.Diagnostics.Process.GetProcessesByName("UploadPenData").Length);
                        // The configuration is reloaded on every tick. The queue is fetched only
                        // when both UserName and Storecode are non-empty, so an unconfigured
                        // machine just idles.
                        spc = new SmartAppConfig();
                        spc.GetRegistryData();
                        if(spc.UserName != "" && spc.Storecode != "")
                        {
                            GetPrintQueue();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed so the timer keeps firing on later
                    // ticks.
                    Logger.Error("Exception: " + ex.Message);
                }

                // The flag is reset after the catch, so a failed pass does not block every later
                // tick.
                IsProcessing = false;
            }
            Logger.Info("SmartReportManager  Print Queue Processing Ended");
        }

        #endregion

        #region Common functions

        /// <summary>
        /// Get Machine Name
        /// </summary>
        /// <returns></returns>
        public static string GetMachineName()
        {
            try { return Environment.MachineName; } catch (Exception ex) { Logger.Error("Exception: " + ex.Message); return string.Empty; }
        }

        /// <summary>
        /// Get Mac address
        /// </summary>
        /// <returns></returns>
        public static string GetMacAddress()
        {
            try
            {
                string macAddresses = string.Empty;

                // Returns the address of the first interface reported as Ethernet, in
                // PhysicalAddress string form (hex digits without separators). Wireless and other
                // interface types are ignored, and an empty string is returned when there is no
                // Ethernet interface or the lookup throws.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        IPInterfaceProperties properties = nic.GetIPProperties();
                        macAddresses = nic.GetPhysicalAddress().ToString();
                        return macAddresses;
                    }
                }
                // This line is reached only when no Ethernet interface exists, so it always logs
                // an empty address.
                Logger.Info("mac address: " + macAddresses);
                return string.Empty;
            }
            catch (Exception ex) { Logger.Error("Exception: " + ex.Message); return string.Empty; }
        }

        /// <summary>
        /// Get Ip
        /// </summary>
        /// <returns></returns>
        public static string GetIP()
        {
            try
            {
                string ipString = "";
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());

                // Takes the first IPv4 address the host name resolves to and skips IPv6 entries.
                // It returns an empty string if there is no IPv4 address or if resolution throws.
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ipString = ip.ToString();
                        return ipString;
                    }
                }
                return "";
            }
            catch (Exception ex) { Logger.Error("Exception: " + ex.Message); return string.Empty; }

        }

        #endregion

        #region Custom Report functions

        /// <summary>
        /// Get the print queue, distrubute it to printers
        /// </summary>
        public void GetPrintQueue()
        {
            try
            {
                // These values identify this machine to the API. Any of them may be empty if its
                // lookup failed, and the request still goes ahead.
                string mac = GetMacAddress();
                string LocalIP = GetIP();
                string LocalMachineName = GetMachineName();

                Logger.Info("SmartReportManager Processing, StoragePath: " + spc.StoragePath);

                // The API settings come from the company code, API URL and license key values
                // under the SmartReport registry key. The company code is read twice, once for the
                // log and once for setParams.
                SmartPaper.API.Config.Settings KryptonPrintSetting = new SmartPaper.API.Config.Settings();
                Logger.Info("SmartReportManager Processing, company code: " + SmartPaper.API.Common.RegistryHelper.GetRegistry("company_code", "SmartReport"));
                KryptonPrintSetting.setParams(SmartPaper.API.Common.RegistryHelper.GetRegistry("company_code", "SmartReport"),
                    SmartPaper.API.Common.RegistryHelper.GetRegistry("company_api_url", "SmartReport"),
                    SmartPaper.API.Common.RegistryHelper.GetRegistry("company_licensekey", "SmartReport"),
                    false
                                                                      );

                // A single controller built from these settings is used both to fetch the queue
                // and to acknowledge printed rows.
                SmartPaper.API.Controller.ReportManager KPController = new SmartPaper.API.Controller.ReportManager(KryptonPrintSetting);

                Logger.Info("SmartReportManager Processing, username: " + spc.UserName + ",spc.Storename: " + spc.Storename + ", spc.Storecode: " + spc.Storecode + ", spc.MachineCode: " + spc.MachineCode
                                                                                             + ", machine_name: " + LocalMachineName + ", local_ip: "+ LocalIP);



                Logger.Info("******storename: " + spc.Storename);

                // Fetches pending rows for this store, user, machine code, host name and IP, with
                // the third argument passed empty. A null table is treated as an empty queue, and
                // in that case no TempImages cleanup runs.
                System.Data.DataTable dt = KPController.GetPrintQueue(spc.Storecode, spc.UserName, "", spc.MachineCode,LocalMachineName,LocalIP);
                if (dt!=null)
                {
                    Logger.Info("SmartReportManager Print Queue Count: " + dt.Rows.Count);
                    // Rows are handled one at a time in table order. A row whose printer name is
                    // not an installed printer is logged and gets no UpdatePrintQueue call. An
                    // exception thrown here, rather than inside PrintFile, ends the whole pass.
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (IsPrinterExist(dr["printer_name"].ToString()))
                        {
                            Logger.Info("printer exists");
                            // Printer status is captured before this row is printed, so the report
                            // reflects the queue as it stood just before the job was added. The
                            // value is null if the status query failed, and that null is passed on
                            // to UpdatePrintQueue.
                            NameValueCollection statusList = checkPrinterStatus(dr["printer_name"].ToString());
                            if (PrintFile(dr))
                            {
                                Logger.Info("printer exists");
                                // Only rows whose PrintFile returned true are acknowledged with
                                // their queue id; rows that failed get no UpdatePrintQueue call.
                                KPController.UpdatePrintQueue(dr["print_queue_id"].ToString(), statusList);
                                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.UPDATE_PRINT_QUEUE_SUCCESS);
                            }
                            else { Logger.Info("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.UPDATE_PRINT_QUEUE_FAIL); }
                        }
                        else
                        {
                            Logger.Info("SmartReportManager Printer Not Found:" + dr["printer_name"].ToString());
                        }
                    }
                    // Runs once per pass after all rows. It deletes TempImages files by age, not
                    // specifically the files created in this pass.
                    DeleteFiles(); //! For deleting the images saved to TempImages
                }
                else
                {
                    Logger.Info("SmartReportManager Print Queue Count: 0");
                }
                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.GET_PRINT_QUEUE_SUCCESS);
            }
            catch (Exception ex)
            {
                // Errors from the API calls, or from row handling outside PrintFile, end the pass
                // here. Rows already acknowledged earlier in the loop stay acknowledged.
                Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.GET_PRINT_QUEUE_FAIL);
                Logger.Error("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Identify the printer by name
        /// </summary>
        /// <param name="printername"></param>
        /// <returns></returns>
        public bool IsPrinterExist(string printername)
        {
            // The comparison is exact and case-sensitive against every installed printer name. The
            // loop does not stop at the first match, but the result is the same.
            bool isExist = false;
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printername.Equals(printer))
                {
                    isExist = true;
                }
            }
            return isExist;
        }

        /// <summary>
        /// Convert image to gray format and overwrite to current image source path
        /// </summary>
        /// <param name="SourceImage"></param>
        public void converToGray(Image SourceImage)
        {
            // Draws the image back onto itself through a color matrix and threshold, so the change
            // is made in place on the bitmap passed in. The caller has to save the image
            // afterwards for the change to reach a file.
            using (Graphics gr = Graphics.FromImage(SourceImage))
            {
                // Every output channel gets the same weighted mix of the input red, green and blue
                // (0.299, 0.587, 0.114), so each pixel becomes a gray level. Alpha passes through
                // unchanged.
                ColorMatrix colorMatrix = new ColorMatrix(new float[][]{new float[]   {  0.299f ,0.299f ,0.299f  ,0.0f,0.0f},
                                                                        new float[]   {  0.587f,0.587f ,0.587f ,0.0f,0.0f},
                                                                        new float[]   {  0.114f,0.114f ,0.114f ,0.0f,0.0f} ,
                                                                        new float[]   {   0.0f, 0.0f ,0.0f , 1f ,0.0f} ,
                                                                        new float[]   {   0.0f , 0.0f,  0.0f , 0.0f, 1f }});

                ImageAttributes attributes = new ImageAttributes();
                attributes.SetColorMatrix(colorMatrix);
                // With a threshold set, each channel above 0.8 of full intensity becomes full and
                // the rest becomes zero, so the result is black and white rather than shades of
                // gray. For example, a gray of 0.9 turns white and a gray of 0.5 turns black.
                attributes.SetThreshold(.80f); // Change this threshold as needed 
                Rectangle rc = new Rectangle(0, 0, SourceImage.Width, SourceImage.Height);
                gr.DrawImage(SourceImage, rc, 0, 0, SourceImage.Width, SourceImage.Height, GraphicsUnit.Pixel, attributes);
            }
        }

        /// <summary>
        /// Renders one queue row onto its background image, saves it and prints it. It returns true
        /// only when every step through Print completed. Any exception, including the one Print
        /// rethrows, is logged and yields false.
        /// </summary>
        public bool PrintFile(DataRow dr)
        {
            bool PrintSuccess = false;
            try
            {
                Logger.Info(dr["bg_file"].ToString());
                // A row with an empty bg_file value is not rendered or printed and returns false.
                if (dr["bg_file"].ToString().Length > 0)
                {
                    // The two-character sequence backslash plus n, and every space, are stripped
                    // before Base64 decoding. Invalid Base64 throws and fails the row.
                    byte[] imageBytes = Convert.FromBase64String(dr["bg_file"].ToString().Replace("\\n", "").Replace(" ", ""));
                    MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
                    ms.Write(imageBytes, 0, imageBytes.Length);
                    Image image = Image.FromStream(ms, true);
                    Graphics g = Graphics.FromImage(image);
                    // This is the stroke colour for file_data lines. The masks split the integer
                    // into bytes, and FromArgb receives the low byte as red, the middle byte as
                    // green and the high byte (redC) as blue.
                    int colorC = 9109545;
                    uint redC = (uint)(colorC & 0xFF0000) >> 16;
                    uint greenC = (uint)(colorC & 0x00FF00) >> 8;
                    System.Drawing.Pen penC = new System.Drawing.Pen(System.Drawing.Color.FromArgb((int)(colorC & 0x0000FF), (int)greenC, (int)redC), 1);
                    // Setting en-US on the current thread makes every later float.Parse here
                    // expect a dot as the decimal separator, as in "12.5 40.25". It also gives
                    // English month abbreviations in dd-MMM-yyyy, and the setting stays on this
                    // pool thread.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    Logger.Info("Print in Process Step 0");
                    // This value is replaced below before anything is drawn, so the printed
                    // caption always uses the current time.
                    string PrintText = DateTime.Now.AddHours(-2).ToString("dd-MMM-yyyy HH:mm:ss");
                    // This is the caption anchor in image pixels. Images wider than 720 pixels get
                    // an anchor 10 pixels lower.
                    Point pt1 = new Point(255, 914);
                    //! cassette.print_width will be 720, it is A5 size.
                    if (image.Width > 720) //! For A4 page 
                    {
                        pt1 = new Point(255, 924);
                    }

                    int cassetteFont = 8;
                    try
                    {
                        // This block only logs the version of the referenced System.Core assembly.
                        // If no such reference exists, First throws and the error is logged
                        // without affecting printing.
                        string versionString = System.Reflection.Assembly.GetExecutingAssembly()
                                                    .GetReferencedAssemblies()
                                                    .Where(x => x.Name == "System.Core")
                                                    .First()
                                                    .Version
                                                    .ToString();
                        Logger.Info("Net Version  " + versionString);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception:  " + ex.Message);
                        Logger.Error("Exception:  " + ex.Source);
                    }


                    // GenericTypographic drops the default padding around drawn text, so the
                    // caption starts exactly at pt1.
                    StringFormat stringFormat = new StringFormat(StringFormat.GenericTypographic);
                    try
                    {
                        // The caption is the facility name, the unit name and the current local
                        // time joined by spaces, for example "North ICU" followed by the time in
                        // dd-MMM-yyyy HH:mm:ss. AddHours(-0) leaves the time unchanged.
                        PrintText = String.Concat(dr["facility_name"]?.ToString(), " ", dr["unit_name"]?.ToString(), " ", DateTime.Now.AddHours(-0).ToString("dd-MMM-yyyy HH:mm:ss"));
                        Logger.Info("Print Time " + PrintText);
                        g.DrawString(PrintText, new Font("Arial", cassetteFont, FontStyle.Regular), new SolidBrush(Color.Black), pt1, stringFormat);
                        // Each field overlay is drawn only when its column exists in the table.
                        if (dr.Table.Columns.Contains("printPageFieldsData"))
                        {
                            Logger.Info("PrintPageFieldsData : " + g + "DATA RAW: " + dr);
                            DrawFieldData(g, dr);
                        }

                        if (dr.Table.Columns.Contains("paperTypeFieldsData"))
                        {
                            Logger.Info("paperTypeFieldsData : " + g + "DATA RAW: " + dr);
                            DrawFormFieldData(g, dr);
                        }
                    }
                    catch (Exception eme)
                    {
                        // If anything in the try block failed, the caption is drawn again and both
                        // overlays are attempted whatever columns exist. Each helper catches its
                        // own errors, so a missing column only produces a log entry.
                        PrintText = String.Concat(dr["facility_name"]?.ToString(), " ", dr["unit_name"]?.ToString(), " ", DateTime.Now.AddHours(-0).ToString("dd-MMM-yyyy HH:mm:ss"));
                        Logger.Info("Print Time: " + PrintText);
                        g.DrawString(PrintText, new Font("Arial", cassetteFont, FontStyle.Regular), new SolidBrush(Color.Black), pt1, stringFormat);

                        Logger.Error("EXCEPTION: " + eme.Message);
                        Logger.Error("EXCEPTION: "+ g+ "DATA RAW: " + dr);

                        DrawFieldData(g, dr);
                        DrawFormFieldData(g, dr);
                    }
                    // A paper_data column takes precedence: when the table has one, file_data is
                    // not read at all. Otherwise a non-empty file_data string is drawn as line
                    // segments.
                    if (dr.Table.Columns.Contains("paper_data"))
                    {
                        DrawPaperData(g, dr);
                    }
                    else if (dr["file_data"].ToString() != "")
                    {
                        // file_data is a comma-separated list of "x y" points taken in pairs, each
                        // pair forming one segment. For example, "10 20,30 40,50 60,70 80" draws
                        // (10,20)-(30,40) and (50,60)-(70,80). An odd number of points throws on
                        // the last index, which fails the whole row here.
                        string[] file_datas = dr["file_data"].ToString().Split(',');
                        Logger.Info("Print in Process " + dr["file_data"].ToString().Length);
                        Logger.Info("Print in Process Step 1");
                        // A factor of 1 leaves coordinates in image pixels.
                        int factor = 1;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        Logger.Info("Print in Process Step 2");
                        for (int n = 0; n < file_datas.Length; n = n + 2)
                        {
                            float startX = float.Parse(file_datas[n].Split(' ')[0]);
                            float startY = float.Parse(file_datas[n].Split(' ')[1]);
                            float endX = float.Parse(file_datas[n + 1].Split(' ')[0]);
                            float endY = float.Parse(file_datas[n + 1].Split(' ')[1]);
                            g.DrawLine(penC, startX / factor, startY / factor, endX / factor, endY / factor);
                        }
                        Logger.Debug("Print in Process Step 3");
                    }

                    // Keyboard entries are drawn last among the overlays, so they appear on top of
                    // the strokes.
                    if (dr.Table.Columns.Contains("keyboard_meta"))
                    {
                        
                        DrawKeyboardData(g, dr);

                    }


                    // The output name is page_address with dots replaced by underscores, followed
                    // by the queue id. For example, page_address "1.2.3" with id "45" gives
                    // "1_2_3-45.png", and rows sharing both values overwrite the same file.
                    String PNGimage = dr["page_address"].ToString().Replace(".", "_") + "-" + dr["print_queue_id"].ToString();
                    PNGimage = PNGimage + ".png";
                    Logger.Info("***ImageName: " + PNGimage);
                    // The grayscale copy gets a GUID-based name, so it cannot collide with the
                    // colour file.
                    String ImageName_GR = Guid.NewGuid().ToString();
                    ImageName_GR = ImageName_GR + "_GR.png";
                    System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.SaveFlag;
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                    // The PNG encoder is looked up by MIME type. The Quality parameter built below
                    // is passed with it on both saves.
                    ImageCodecInfo myImageCodecInfo = GetEncoderInfo("image/png");
                    EncoderParameter myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 300L);
                    myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 300L);
                    Logger.Info("current directory: " + Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location));
                    // TempImages sits next to the service assembly and is created on first use.
                    // Every method in this class builds its path by the same string concatenation.
                    if (!Directory.Exists(Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location) + "/TempImages/"))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location) + "/TempImages/");
                    }
                    image.Save(Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location) + "/TempImages/" + PNGimage, myImageCodecInfo, myEncoderParameters);
                    Logger.Info("Print in Process Step 5");

                    Logger.Info("Before ConvertToPDF");
                    // The PDF copy is made from the colour PNG saved above, before any grayscale
                    // conversion. Its result is only logged and does not affect printing.
                    bool isFilePdf = ConvertToPDF(dr, PNGimage);
                    Logger.Info("After ConvertToPDF, result: " + isFilePdf);
                    try
                    {
                        // Grayscale is applied only when the GrayScale setting is exactly "1". The
                        // image is converted in place and saved under the GUID name, and PNGimage
                        // is switched so the grayscale file is the one printed. If the conversion
                        // fails, the error is logged and the colour file is printed instead.
                        if (ConfigurationManager.AppSettings["GrayScale"] == "1")
                        {
                            converToGray(image);
                            image.Save(Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location) + "/TempImages/" + ImageName_GR, myImageCodecInfo, myEncoderParameters);
                            PNGimage = ImageName_GR;
                        }
                        Logger.Info("Print in Process Step 6");
                        Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.CONVERT_TO_GRAY_SUCCESS);
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.CONVERT_TO_GRAY_FAIL);
                        Logger.Error("Exception: " + ex.Message);
                    }

                    FileInfo file = new FileInfo(Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location) + "/TempImages/" + PNGimage);
                    // tray_label must parse as an integer, which is matched against paper-source
                    // RawKind values in Print. A non-numeric value throws and fails the row.
                    Print(file, dr["printer_name"].ToString(), int.Parse(dr["tray_label"].ToString()));
                    g.Dispose();
                    image.Dispose();
                    ms.Dispose();

                    PrintSuccess = true;
                    Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.PRINT_FILE_SUCCESS);
                }
                else
                { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.PRINT_FILE_FAIL); Logger.Error("PageAddress:  " + dr["page_address"].ToString()); }
            }
            catch (Exception ex) { PrintSuccess = false; Logger.Error("Exception: " + ex.Message); }
            return PrintSuccess;
        }

        /// <summary>
        /// When CreatePDF is "1", writes a PDF copy of the saved PNG into the folder named by
        /// PDFfile_path. It returns true only if PdfHelper finished without throwing, and false
        /// when the feature is off or any step throws.
        /// </summary>
        public bool ConvertToPDF(DataRow dr, string ImageName)
        {
            try
            {
                Logger.Info("Step1 ConvertToPDF.");
                // Both settings must be present: CreatePDF must be exactly "1" and PDFfile_path
                // must not be blank after trimming.
                if (ConfigurationManager.AppSettings["CreatePDF"] == "1" 
                                                                    && ConfigurationManager.AppSettings["PDFfile_path"].Trim() != "")
                {
                    //!Generate PDF file
                    string filename = "";
                    // Empty column values leave these defaults as empty strings, so the separators
                    // remain in the name, as in "45^^North^...".
                    string storename = "";
                    string print_queue_id = "";
                    string facility_name = "";
                    string unitname = "";
                    string patientcode = "";
                    string ref_patient_code = "";
                    string patient_name = "";
                    string pdffilename = "";


                    if (dr["print_queue_id"].ToString() != "")
                    {
                        print_queue_id = dr["print_queue_id"].ToString();
                    }
                    if (dr["facility_name"].ToString() != "")
                    {
                        facility_name = dr["facility_name"].ToString();
                    }
                    if (dr["unit_name"].ToString() != "")
                    {
                        unitname = dr["unit_name"].ToString();
                    }

                    Logger.Info("Step2 ConvertToPDF.");
                    try
                    {
                        Logger.Info("Step3 ConvertToPDF.");
                        string metadata = dr["metadata"].ToString();
                        Logger.Info("Step4 ConvertToPDF.");
                        // The metadata column value is serialized back to JSON text and parsed as
                        // an array, and only its first element is read. If this fails, the patient
                        // fields and the store name stay empty, but the PDF is still written.
                        string metadatajsonoutput = JsonConvert.SerializeObject(dr["metadata"], Newtonsoft.Json.Formatting.Indented).Trim();
                        Logger.Info("Step5 ConvertToPDF.");
                        JArray js1 = JArray.Parse(metadatajsonoutput);
                        Logger.Info("Step6 ConvertToPDF.");
                        patientcode = js1[0]["patient_code"].ToString();
                        Logger.Info("Step7 ConvertToPDF.");
                        ref_patient_code = js1[0]["ref_patient_code"].ToString();
                        Logger.Info("Step8 ConvertToPDF.");
                        patient_name = js1[0]["patient_name"].ToString();
                        Logger.Info("Step9 ConvertToPDF.");
                        storename = spc.Storename;
                        Logger.Info("Step10 ConvertToPDF.");
                    }
                    catch(Exception ex)
                    {
                        Logger.Error("Exception at read metadata. Message: " + ex.Message + ", Inner Exception: " + ex.InnerException?.Message);
                    }

                    Logger.Info("Step11 save another copy img as pdf to directory.");

                    filename = ImageName;
                    Logger.Info("Step12 save another copy img as pdf to directory. filename: " + filename);

                    // The name parts are joined with '^': queue id, store, facility, unit,
                    // reference patient code, patient name and a ddMMyyHHmmss timestamp. For
                    // example: "45^Store1^North^ICU^R9^P1^" plus the timestamp and ".pdf".
                    pdffilename = print_queue_id
                                    + "^" + storename
                                    + "^" + facility_name
                                    + "^" + unitname
                                    + "^" + ref_patient_code
                                    + "^" + patient_name
                                    + "^" + System.DateTime.Now.ToString("ddMMyyHHmmss") + ".pdf"; ;
                    // Characters that are invalid in a file name, including '/' and '\', become
                    // '_', so a facility named "A/B" yields "A_B" rather than a subfolder.
                    pdffilename = ToFileNameSegment(pdffilename);
                    Logger.Info("Step13 save another copy img as pdf to directory. pdffilename: " + pdffilename);

                    //Convert image source file to pdf and save in generated file path
                    //"PDFfile_path" is Output Location
                    var pngfilepath = Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location)
                                    + "/TempImages/" + filename;//!Path to save the .PNG
                    var pdfpath = ConfigurationManager.AppSettings["PDFfile_path"];
                    Logger.Info("Step14 *pngfilepath: " + pngfilepath);
                    Logger.Info("Step15 *pdfpath: " + pdfpath);

                    if (!Directory.Exists(pdfpath))
                    {
                        Directory.CreateDirectory(pdfpath);
                        Logger.Info("Step16 New Directory created. pdfpath: " + pdfpath);
                    }

                    // The configured folder is concatenated without adding a separator, so
                    // PDFfile_path must end with one for the file to land inside that folder.
                    var newpdffilepath = pdfpath + pdffilename; //! Path to save the .PDF
                    Logger.Info("Step17 newpdffilepath: " + newpdffilepath);
                    try
                    {
                        Logger.Info("Step18");
                        PdfHelper pdf = new PdfHelper();
                        // Conversion errors are caught just below and turned into a false result,
                        // so they never reach PrintFile.
                        pdf.SaveImageAsPdf(pngfilepath, newpdffilepath, 720, false);
                        Logger.Info("Step19");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception at convert Image to Pdf file. " + ex.Message);
                        return false;
                    }

                    return true;
                }
                else
                {
                    Logger.Info("PDF not created. IsCreadPDF: " + ConfigurationManager.AppSettings["CreatePDF"] 
                                                                + ",\n PDFfile_path: " + ConfigurationManager.AppSettings["PDFfile_path"].Trim());
                    return false;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error("Exception at ConvertToPDF. Message: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Replace characters that are not allowed in a file name, including directory separators
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string ToFileNameSegment(string value)
        {
            // On Windows, "a:b/c.pdf" becomes "a_b_c.pdf", while the caret separators and dots are
            // kept.
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Print the file
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="printer"></param>
        /// <param name="tray"></param>
        public void Print(FileInfo doc, string printer, int tray)
        {
            // Prints one image file to the named printer. Exceptions are logged and then rethrown,
            // so PrintFile reports the row as failed.
            try

            {
                // PrintPage runs during pd.Print below and reopens the file through this field.
                _sourceFile = doc;
                PrintDocument pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printer;
                pd.DocumentName = _sourceFile.FullName;
                Logger.Info("SmartReportManager Print file name" + _sourceFile.FullName);
                // Picks the printer's Letter paper size when the printer offers one; otherwise the
                // printer's default size stays.
                for (int i = 0; i < pd.PrinterSettings.PaperSizes.Count; i++)
                {
                    PaperSize ps = pd.PrinterSettings.PaperSizes[i];
                    if (ps.RawKind == (int)PaperKind.Letter)
                    {
                        pd.DefaultPageSettings.PaperSize = ps;
                        break;
                    }
                }
                // Orientation follows the image: an image wider than it is tall prints landscape.
                // The file is opened only to read its size and is released before printing starts.
                using (Image image = Image.FromFile(_sourceFile.FullName))
                {
                    if (image.Width > image.Height)
                        pd.DefaultPageSettings.Landscape = true;

                }
                pd.PrintPage += new PrintPageEventHandler(PrintPage);

                // Tray selection compares the row's tray number with each source's RawKind. With
                // no match the default source stays, and when several match the last one wins.
                foreach (PaperSource source in pd.PrinterSettings.PaperSources)
                {
                    if (source.RawKind == tray)
                        pd.DefaultPageSettings.PaperSource = source;

                }
                pd.EndPrint += new PrintEventHandler(pd_EndPrint);
                // Print calls the page handler during this call. Since PrintPage never sets
                // HasMorePages, each job is a single page.
                pd.Print();
                pd.Dispose();
                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.PRINT_SUCCESS);
            }
            catch (Exception ex)
            {
                Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.PRINT_FAIL + " Exception: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Check the printer status (online/offline), paper available (No data) or not, printer busy or not
        /// </summary>
        /// <param name="printername"></param>
        /// <returns></returns>
        NameValueCollection checkPrinterStatus(string printername)
        {
            // Queries the Windows print queue through System.Printing and returns its flags as
            // "True" or "False" strings under fixed keys. It also returns the submission time of
            // the last listed job, in local time and as reported. It returns null if the queue
            // cannot be opened or read.
            try
            {
                System.Printing.LocalPrintServer print_server = new System.Printing.LocalPrintServer();
                System.Printing.PrintQueue LocalPrinter = print_server.GetPrintQueue(printername);

                Logger.Info("Name=" + LocalPrinter.Name + ",=QueueStatus=" + LocalPrinter.QueueStatus.ToString()
                                + ", isOffline=" + LocalPrinter.IsOffline.ToString() + ", OutOFPaper=" + LocalPrinter.IsOutOfPaper.ToString()
                                + ",IsPaperJammed=" + LocalPrinter.IsPaperJammed.ToString()
                                + ",IsPrinting=" + LocalPrinter.IsPrinting.ToString()
                                + ",IsPaused=" + LocalPrinter.IsPaused.ToString()
                                + ",IsBusy=" + LocalPrinter.IsBusy.ToString()
                                + ",IsNotAvailable=" + LocalPrinter.IsNotAvailable.ToString()
                                + ",IsQueued=" + LocalPrinter.IsQueued.ToString()
                                + ",IsTonerLow=" + LocalPrinter.IsTonerLow.ToString()
                                + ",IsPowerSaveOn=" + LocalPrinter.IsPowerSaveOn.ToString()
                                + ",IsDirect=" + LocalPrinter.IsDirect.ToString()
                         );

                string JobUTCTime = null;
                string JobLocalTime = null;
                var PrintJobInfos = LocalPrinter.GetPrintJobInfoCollection();
                // When there are no jobs, both time entries are added to the collection with null
                // values.
                if (LocalPrinter.NumberOfJobs > 0)
                {
                    var lastPrintJob = PrintJobInfos.Last();

                    if (lastPrintJob != null)
                    {
                        JobLocalTime = lastPrintJob.TimeJobSubmitted.ToLocalTime().ToString();
                        JobUTCTime = lastPrintJob.TimeJobSubmitted.ToString();
                    }
                }
                Logger.Info("Start to count job=" + LocalPrinter.NumberOfJobs.ToString() + ",JobLocalTime=" + JobLocalTime + ",JobUTCTime=" + JobUTCTime);

                Logger.Info("Start to count job=TEST ..");
                NameValueCollection nv = new NameValueCollection {
                    { "JobLocalTime", JobLocalTime },
                    { "JobUTCTime", JobUTCTime } };
                // NameValueCollection holds only strings, so every count and flag is stored in its
                // ToString form.
                nv.Add("NumberOfJobs", LocalPrinter.NumberOfJobs.ToString());
                nv.Add("QueueStatus", LocalPrinter.QueueStatus.ToString());
                nv.Add("isOffline", LocalPrinter.IsOffline.ToString());
                nv.Add("IsOutOfPaper", LocalPrinter.IsOutOfPaper.ToString());
                nv.Add("IsPaperJammed", LocalPrinter.IsPaperJammed.ToString());
                nv.Add("IsPrinting", LocalPrinter.IsPrinting.ToString());
                nv.Add("IsPaused", LocalPrinter.IsPaused.ToString());
                nv.Add("IsBusy", LocalPrinter.IsBusy.ToString());
                nv.Add("IsNotAvailable", LocalPrinter.IsNotAvailable.ToString());
                nv.Add("IsQueued", LocalPrinter.IsQueued.ToString());
                nv.Add("IsTonerLow", LocalPrinter.IsTonerLow.ToString());
                nv.Add("IsPowerSaveOn", LocalPrinter.IsPowerSaveOn.ToString());
                nv.Add("IsDirect", LocalPrinter.IsDirect.ToString());
                nv.Add("IsProcessing", LocalPrinter.IsProcessing.ToString());
                nv.Add("IsShared", LocalPrinter.IsShared.ToString());
                nv.Add("IsWaiting", LocalPrinter.IsWaiting.ToString());
                nv.Add("IsWarmingUp", LocalPrinter.IsWarmingUp.ToString());
                nv.Add("PrintingIsCancelled", LocalPrinter.PrintingIsCancelled.ToString());
                Logger.Info("Start to count job=TEST2 ..");
                LocalPrinter.Dispose();
                print_server.Dispose();
                return nv;
            }
            catch (Exception ex) { Logger.Error("Exception: " + ex.Message); return null; }

        }

        /// <summary>
        /// End of the print
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="endPrintE"></param>
        void pd_EndPrint(object sender, PrintEventArgs endPrintE)
        {
            try
            {
                // Only logs whether the job went to a physical printer (PrintToPrinter) or
                // elsewhere, such as a preview. It has no effect on any result.
                PrintAction ac = endPrintE.PrintAction;
                Logger.Debug("(1) Check to print goes to the printer. PrintAction==" + ac.ToString());
                if (ac.ToString() == "PrintToPrinter")
                {
                    Logger.Info("(2) Print goes to the printer.");
                }
                else
                {
                    Logger.Debug("(2) Print does not goes to the printer.");
                }
            }
            catch (Exception ex) { Logger.Error("Exception: " + ex.Message); }
        }

        /// <summary>
        /// Print Action
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        private void PrintPage(object o, PrintPageEventArgs e)
        {
            try
            {
                // The file is reopened from _sourceFile, which Print set before the job started.
                using (Image image = Image.FromFile(_sourceFile.FullName))
                {
                    var destRect1 = new Rectangle(0,0, e.PageBounds.Width, e.PageBounds.Height);
                    Logger.Debug("PageBoundsWidth" + e.PageBounds.Width.ToString() + " Height" +
                        e.PageBounds.Height.ToString());
                    Logger.Debug("MarginBoundsWidth" + e.MarginBounds.Width.ToString() + " Height" +
                           e.MarginBounds.Height.ToString());
                    Logger.Debug("Image Width" + image.Width.ToString() + " Height" +
                           image.Height.ToString());
                    var xratio = ((double)image.Width / (double)e.PageBounds.Width);
                    var yratio = ((double)image.Height / (double)e.PageBounds.Height);
                    // The image size is converted to hundredths of an inch, the unit of
                    // PageBounds. For example, 1700 pixels at 200 dpi gives 850.
                    var x = (image.Width * 100) / image.HorizontalResolution;
                    var y = (image.Height * 100) / image.VerticalResolution;
                    var xratio1 = (double)x / (double)e.PageBounds.Width;
                    var yratio1 = (double)y / (double)e.PageBounds.Height;
                    // If either side overflows the page, both sides are divided by the larger
                    // ratio and then reduced to 95%, keeping the aspect ratio. For example, 1000
                    // by 1100 on an 850 by 1100 page gives ratios 1.18 and 1.0, so the size
                    // becomes about 807 by 888. Images that fit are drawn at natural size and are
                    // not enlarged.
                    if ((xratio1 > 1 | yratio1 > 1))
                    {
                        if (xratio1 > yratio1)
                        {
                            x = (x / (float)xratio1) * 95 / 100;
                            y = (y / (float)xratio1) * 95 / 100;
                        }
                        else
                        {
                            x = (x / (float)yratio1) * 95 / 100;
                            y = (y / (float)yratio1) * 95 / 100;
                        }
                    }

                    // The image is drawn at the page's top-left corner in page units, with no
                    // margin offset.
                    e.Graphics.DrawImage(image,
                                         0,
                                         0,
                                         (int)x,
                                         (int)y);
                }
                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.PRINT_PAGE_SUCCESS);
            }
            catch (Exception ex) { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.PRINT_PAGE_FAIL); Logger.Error("Exception: " + ex.Message); }

        }

        /// <summary>
        /// Variable assignment for image file quality
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // Returns the first installed encoder whose MIME type matches exactly, or null when
            // none matches.
            try
            {
                int j;
                ImageCodecInfo[] encoders;
                encoders = ImageCodecInfo.GetImageEncoders();
                for (j = 0; j < encoders.Length; ++j)
                {
                    if (encoders[j].MimeType == mimeType)
                        return encoders[j];
                }
                return null;
            }
            catch (Exception ex) { Logger.Error("Exception " + ex.Message); throw ex; }
        }

        /// <summary>
        /// Delete the file on file path
        /// </summary>
        /// <param name="filePath"></param>
        private void DeleteFile(string filePath)
        {
            // Deletes a single file and logs any failure instead of throwing it.
            try
            {
                System.IO.File.Delete(filePath);
            }
            catch (Exception ex) { Logger.Error("Exception: " + ex.Message); }
        }

        /// <summary>
        /// Internet connection checck
        /// </summary>
        /// <returns></returns>
        public bool checkInternet()
        {
            // Returns true when wininet reports any connection. The connection-type flags in Desc
            // are ignored.
            try
            {
                int Desc;
                if (InternetGetConnectedState(out Desc, 0)) { return true; } else { return false; }
            }
            catch (Exception ex) { Logger.Error("Exception: " + ex.Message); return false; }
        }


        /// <summary>
        /// Draws each entry of printPageFieldsData using its margins, rotation and font. The text
        /// comes from the row column named by page_field_code, so the table must contain that
        /// column. One try block covers the whole loop, so the first bad entry stops all remaining
        /// entries.
        /// </summary>
        public void DrawFieldData(Graphics g, DataRow dr)
        {
            try
            {
                string outputjson = JsonConvert.SerializeObject(dr["printPageFieldsData"], Newtonsoft.Json.Formatting.Indented).Trim();
                JArray dynObj = JArray.Parse(outputjson);
                if (dynObj.Count > 0)
                {
                    foreach (var item in dynObj)
                    {
                        // The margins and font size must parse as integers and the degree as a
                        // float. For example, a font size of "8" works but "8.5" throws.
                        DrawRotatedTextAt(g, float.Parse(item["degree"].ToString()), dr[item["page_field_code"].ToString()].ToString(), int.Parse(item["left_margin"].ToString()), int.Parse(item["top_margin"].ToString()),
                            new System.Drawing.Font(item["font_name"].ToString(), int.Parse(item["font_size"].ToString()), FontStyle.Regular), Brushes.Black);

                    }

                }
                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_SUCCESS);
            }
            catch (Exception ex) { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_FAIL); Logger.Error("Exception: " + ex.Message); }

        }

        /// <summary>
        /// Draws text rotated by angle degrees around its own top-left corner and then moved to (x,
        /// y). For example, 90 at (100, 50) draws text running downward from (100, 50). Restoring
        /// the saved state undoes both transforms for later drawing on the same Graphics.
        /// </summary>
        private void DrawRotatedTextAt(Graphics gr,
    float angle, string txt, int x, int y, Font the_font, Brush the_brush)
        {
            try
            {
                // Save the graphics state.
                GraphicsState state = gr.Save();
                // Clearing any existing transform makes x and y absolute image coordinates.
                gr.ResetTransform();

                // Rotate.
                gr.RotateTransform(angle);

                

                // MatrixOrder.Append applies the translation after the rotation, so the text turns
                // about its own origin rather than about the image's corner.
                gr.TranslateTransform(x, y, MatrixOrder.Append);

                // Draw the text at the origin.
                gr.DrawString(txt, the_font, the_brush, 0, 0);

                // Restore the graphics state.
                gr.Restore(state);
            }
            catch (Exception ex) { Logger.Error("Exception at DrawRotatedTextAt. Message: " + ex.Message + ". Inner exception: " + ex.InnerException?.Message); }

        }

        /// <summary>
        /// Removes TempImages files whose last write time is earlier than now plus
        /// FileRemoveDuration days. For example, -3 keeps files written in the last three days, and
        /// 0 removes everything older than the moment of the check. A missing setting converts to
        /// 0.
        /// </summary>
        public void DeleteFiles()
        {
            try
            {
                var DirPath = Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location)
                                    + "/TempImages";
                Logger.Trace("DirPath: " + DirPath);

                int FileRemoveDuration = Convert.ToInt32(ConfigurationManager.AppSettings["FileRemoveDuration"]);
                Logger.Trace("FileRemoveDuration: " + FileRemoveDuration.ToString() + ", Date:" + DateTime.Now.AddDays(FileRemoveDuration).ToString());
                // If TempImages does not exist yet, GetFiles throws and the error is only logged.
                foreach (var file in Directory.GetFiles(DirPath))
                {
                    FileInfo fi = new FileInfo(file);
                    if (fi.LastWriteTime < DateTime.Now.AddDays(FileRemoveDuration))
                    {
                        Logger.Trace("File to be removed : " + fi.FullName);
                        fi.Delete();
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error("Exception at DeleteFiles. Message: " + ex.Message + ". Inner exception: " + ex.InnerException?.Message);
            }
        }




        /// <summary>
        /// To print key board generated metadata values with out form config
        /// </summary>
        /// <param name="g">the graphics to print</param>
        /// <param name="dr">content</param>
        private void DrawKeyboardData(Graphics g, DataRow dr)
        {
            // Each keyboard_meta entry becomes a KeyboardData object. Its value list is drawn as
            // text wrapped in its x/y/width/height box, and its ba_meta items are drawn as
            // strokes, a check icon or boxed text. The two parts have separate try blocks, so a
            // failure in one still lets the other run.
            try
            {
                if (dr.Table.Columns.Contains("keyboard_meta"))
                {

                    string outputjson = JsonConvert.SerializeObject(dr["keyboard_meta"], Newtonsoft.Json.Formatting.Indented).Trim();
                    JArray dynObj = JArray.Parse(outputjson);
                    if (dynObj.Count > 0)
                    {
                        string label = "";
                        string labelValue = "";
                        KeyboardData keyboardData = new KeyboardData();


                        foreach (var item in dynObj)
                        {
                            //! Convert Object to KeyboardObject class
                            keyboardData = JsonConvert.DeserializeObject<KeyboardData>(item.ToString());


                            try
                            {
                                // Builds one text block from the entries. An entry with both label
                                // and value gives "label: value", a value alone gives just the
                                // value, and an empty value gives a blank line. For example,
                                // (BP,120), (Note,""), ("",ok) produce "BP: 120\n\nok\n".
                                if (keyboardData.value != null)
                                {
                                    foreach (var item1 in keyboardData.value)
                                    {
                                        if (item1.label != "" && item1.value != "")
                                        {
                                            labelValue = item1.label + ": ";
                                        }

                                        if (item1.value != "")
                                        {
                                            label = label + labelValue + item1.value + "\n";
                                        }
                                        else
                                        {
                                            label = label + "\n";
                                        }
                                        labelValue = "";
                                    }
                                }
                                float xData = (float)Convert.ToDouble(keyboardData.x.ToString());
                                float yData = (float)Convert.ToDouble(keyboardData.y.ToString());
                                float widthData = (float)Convert.ToDouble(keyboardData.width.ToString());
                                float heightData = (float)Convert.ToDouble(keyboardData.height.ToString());
                                // The text wraps inside the rectangle, and anything beyond its
                                // height is clipped.
                                g.DrawString(label, new Font("Arial", 8f, FontStyle.Regular), new SolidBrush(Color.Black), new RectangleF(xData, yData, widthData, heightData));

                                label = "";
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Exception: " + ex.Message);
                            }

                            try
                            {
                                if (keyboardData.ba_meta != null)
                                {
                                    foreach (var baItem in keyboardData.ba_meta)
                                    {
                                        int x = (int)Convert.ToDouble(baItem.x.ToString());
                                        int y = (int)Convert.ToDouble(baItem.y.ToString());


                                        // is_type selects the rendering: 2 draws the value as pen
                                        // strokes, 1 draws a check-mark icon at (x, y), and any
                                        // other value draws the value as text in the item's box.
                                        if (baItem.is_type == 2)
                                        {
                                            // A two-argument call binds to the overload without
                                            // the optional parameter, so these strokes are 1 pixel
                                            // wide.
                                            DrawCoordinates(g, baItem.value);
                                        }
                                        else if (baItem.is_type == 1)
                                        {
                                            // The icon is loaded from Resources\checked-48.ico
                                            // beside the assembly on every use. A missing file
                                            // throws and ends the remaining ba_meta items for this
                                            // entry.
                                            var pngfilepath = Path.GetDirectoryName((Assembly.GetAssembly(typeof(SmartAppManager))).Location)
                                                                + "\\Resources\\checked-48.ico";
                                            Logger.Trace("CheckMark Icon: " + pngfilepath);
                                            Icon img = new Icon(pngfilepath);
                                            g.DrawIcon(img, x, y);
                                            img.Dispose();
                                        }
                                        else
                                        {
                                            float xData1 = (float)Convert.ToDouble(baItem.x.ToString());
                                            float yData1 = (float)Convert.ToDouble(baItem.y.ToString());
                                            float widthData1 = (float)Convert.ToDouble(baItem.width.ToString());
                                            float heightData1 = (float)Convert.ToDouble(baItem.height.ToString());
                                            g.DrawString(baItem.value, new Font("Arial", 8f, FontStyle.Regular), new SolidBrush(Color.Black), new RectangleF(xData1, yData1, widthData1, heightData1));
                                        }
                                    }
                                }
                               

                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Exception: " + ex.Message);
                            }
                        }
                    }
                    Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_SUCCESS);
                }
            }
            catch (Exception ex) { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_FAIL); Logger.Error("Exception: " + ex.Message); }
        }

        /// <summary>
        /// Uses the same segment format as file_data in PrintFile, pairs of "x y" points separated
        /// by commas, drawn with a 1-pixel pen. Parse errors are logged, and segments drawn before
        /// the bad point remain on the image.
        /// </summary>
        private void DrawCoordinates(Graphics g, string coordinates)
        {
            try
            {
                //Custom Color Code
                int colorC = 9109545;
                // Uses the same byte order as in PrintFile: the low byte goes to red and the high
                // byte to blue.
                uint redC = (uint)(colorC & 0xFF0000) >> 16;
                uint greenC = (uint)(colorC & 0x00FF00) >> 8;
                Pen penC = new Pen(Color.FromArgb((int)(colorC & 0x0000FF), (int)greenC, (int)redC), 1);
                int factor = 1;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var file_datas = coordinates.Split(',');
                for (int n = 0; n < file_datas.Length; n = n + 2)
                {
                    float startX = float.Parse(file_datas[n].Split(' ')[0]);
                    float startY = float.Parse(file_datas[n].Split(' ')[1]);
                    float endX = float.Parse(file_datas[n + 1].Split(' ')[0]);
                    float endY = float.Parse(file_datas[n + 1].Split(' ')[1]);
                    g.DrawLine(penC, startX / factor, startY / factor, endX / factor, endY / factor);
                }
            }
            catch(Exception ex)
            {
                Logger.Error("Exception at DrawCoordinates. Message: " + ex.Message + ". Inner Exception: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Draws values from the first metadata element at positions given by paperTypeFieldsData.
        /// Each entry names a metadata field through paper_field_name and gives its left, top, font
        /// name and integer font size.
        /// </summary>
        public void DrawFormFieldData(Graphics g, DataRow dr)
        {
            try
            {
                string metaDataJson = JsonConvert.SerializeObject(dr["metadata"], Newtonsoft.Json.Formatting.Indented).Trim();
                JArray jArrayMetaData = JArray.Parse(metaDataJson);

                Logger.Info("JS-MetaData: " +metaDataJson);


                string paperTypeFieldsDataJson = JsonConvert.SerializeObject(dr["paperTypeFieldsData"], Newtonsoft.Json.Formatting.Indented).Trim();
                JArray dynObjPaperFieldsData = JArray.Parse(paperTypeFieldsDataJson);
                if (dynObjPaperFieldsData.Count > 0)
                {
                    foreach (var item in dynObjPaperFieldsData)
                    {
                        // For a plain property name, SelectToken and the indexer below find the
                        // same field. An entry whose field is absent from the metadata is skipped.
                        if (jArrayMetaData[0].SelectToken(item["paper_field_name"].ToString()) != null)
                        {
                            string echoLabel = jArrayMetaData[0][item["paper_field_name"].ToString()].ToString();
                            float left = (float)Convert.ToDouble(item["paper_field_left"].ToString());
                            float top = (float)Convert.ToDouble(item["paper_field_top"].ToString());

                            g.DrawString(echoLabel, new Font(item["font_name"].ToString(),
                                            int.Parse(item["font_size"].ToString()), FontStyle.Regular), new SolidBrush(Color.Black), left, top);
                        }



                    }

                }
                Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_SUCCESS);
            }
            catch (Exception ex) { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_FAIL); Logger.Error("Exception: " + ex.Message); }

        }
        
        //! lineThick = Decorator/Stoke of the drawing coordinateds
        private void DrawCoordinates(Graphics g, string coordinates,int lineThick=1)
        {
            // Works like the two-argument overload but with a caller-chosen pen width. Calls that
            // pass only two arguments never reach here, because they bind to that overload.
            try
            {
                //Custom Color Code
                int colorC = 9109545;
                uint redC = (uint)(colorC & 0xFF0000) >> 16;
                uint greenC = (uint)(colorC & 0x00FF00) >> 8;
                Pen penC = new Pen(Color.FromArgb((int)(colorC & 0x0000FF), (int)greenC, (int)redC), lineThick);
                int factor = 1;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var file_datas = coordinates.Split(',');
                for (int n = 0; n < file_datas.Length; n = n + 2)
                {
                    float startX = float.Parse(file_datas[n].Split(' ')[0]);
                    float startY = float.Parse(file_datas[n].Split(' ')[1]);
                    float endX = float.Parse(file_datas[n + 1].Split(' ')[0]);
                    float endY = float.Parse(file_datas[n + 1].Split(' ')[1]);
                    g.DrawLine(penC, startX / factor, startY / factor, endX / factor, endY / factor);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception at DrawCoordinates. Message: " + ex.Message + ". Inner Exception: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Draws each paper_data entry's file_data strokes. The last entry gets a 2-pixel pen and
        /// earlier entries 1 pixel, so with three entries only the third is drawn thicker. Entries
        /// with empty file_data are skipped, and a failing entry does not stop the rest.
        /// </summary>
        private void DrawPaperData(Graphics g, DataRow dr)
        {
            try
            {
                // Rechecking the column makes this method do nothing on tables without paper_data.
                if (dr.Table.Columns.Contains("paper_data"))
                {

                    string outputjson = JsonConvert.SerializeObject(dr["paper_data"], Newtonsoft.Json.Formatting.Indented).Trim();
                    JArray dynObj = JArray.Parse(outputjson); 
                    if (dynObj.Count > 0)
                    {
                        PaperData paperData = new PaperData();


                        for (int paperObjInd = 0; paperObjInd < dynObj.Count; paperObjInd++)
                        {
                            paperData = JsonConvert.DeserializeObject<PaperData>(dynObj[paperObjInd].ToString());

                            try
                            {
                                if (paperData.file_data != null && paperData.file_data  != "")
                                {
                                    if (paperObjInd == dynObj.Count - 1)
                                    {
                                        //! lineThick = Decorator/Stoke of the drawing coordinateds

                                        DrawCoordinates(g, paperData.file_data, 2);
                                    }
                                    else
                                    {
                                        DrawCoordinates(g, paperData.file_data, 1);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {

                                Logger.Error("Exception: " + ex.Message);
                            }
                        }
                    }
                    Logger.Info("RESPONSE_SUCCESS_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_SUCCESS);
                }
            }
            catch (Exception ex) { Logger.Error("RESPONSE_FAILED_CODE: " + SmartPaper.API.ResponseCodes.ReportManagerResponseCodes.DRAW_FIELD_DATA_FAIL); Logger.Error("Exception: " + ex.Message); }
        }
        #endregion

        #region Component Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the timer is released in OnStop.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "SmartAppManager";
        }

        #endregion

    }
}
