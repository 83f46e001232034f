/*
 * Windows service that polls on a fixed interval for paper print orders and turns each order into
 * filled, licensed and printed PDF pages. OnStart arms a timer whose callback stops the timer,
 * checks that the configured printer is installed, calls GetPaperQueue, and re-arms the timer in a
 * finally block. GetPaperQueue walks the returned DataSet order by order, resident by resident and
 * copy by copy. For each page it copies a template PDF, writes field data into it, calls
 * GetLicenseFile for a license row, and passes the result to slib and pg for pattern, upload,
 * print and reserve steps. GetLicenseFile writes the shared fields LicensePath, licensefilename
 * and last_page_address, so callers read them only after calling it, and IsInsideFolder checks
 * file names built from queue rows against their expected folders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Configuration;
using System.Collections.Specialized;

using SmartPaper.API.Common;
using System.Reflection;
using System.IO;

using NLog;
using System.Threading;
using SmartLicenseLib;

using SmartPDFLib;

using SmartPaper.API.Config;
using System.Diagnostics;
using Microsoft.Win32;


using SmartPaper.API.Controller;


using Newtonsoft.Json;


namespace SmartPaperService
{
    /// <summary>
    /// All methods share state through these instance fields; the timer callback runs on a
    /// thread-pool thread and reaches GetPaperQueue and GetLicenseFile from there.
    /// </summary>
    public class SmartPageMgr : ServiceBase
    {
        /// <summary>
        /// Created in OnStart. The callback switches it off with Change(Infinite, Infinite) while a
        /// pass runs and re-arms it afterwards, so the interval is counted from the end of one pass
        /// to the start of the next.
        /// </summary>
        private Timer IntervalTimer;
        /// <summary>
        /// Used as both the due time and the period of the timer. It is read from the 'interval'
        /// app setting in seconds, and falls back to 15 seconds when that setting is missing or is
        /// not an integer.
        /// </summary>
        private TimeSpan tsInterval;
        /// <summary>
        /// Recreated and reloaded on every timer pass. GetPaperQueue and GetLicenseFile read its
        /// Storecode, UserName and MachineCode, so both depend on objtimer_Elapsed having filled it
        /// first.
        /// </summary>
        private SmartPageConfig spc;

        /// <summary>
        /// Set by GetLicenseFile from the chosen license row, and read by callers right after that
        /// call to build the book address and to pass to GeneratePatternFile. The value "0" means
        /// GetLicenseFile writes no control file.
        /// </summary>
        private string last_page_address;
        /// <summary>
        /// Licence code of the chosen row plus ".oal"; for example, licence_code ABC gives ABC.oal.
        /// Set only by GetLicenseFile, so an empty license table leaves the previous value in
        /// place.
        /// </summary>
        private string licensefilename;


        /// <summary>
        /// Guards objtimer_Elapsed. It is set at the start of a pass and cleared in that pass's
        /// finally block, and a callback that finds it set only logs Busy.
        /// </summary>
        bool IsProcessing = false;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Base license folder next to the executing assembly. GetLicenseFile and the page loops
        /// reassign it to PaperLicense or to PaperLicense\&lt;code&gt;, so its value at any point
        /// depends on the last code that touched it.
        /// </summary>
        private string LicensePath= Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\PaperLicense" ;
        /// <summary>
        /// Template PDFs are downloaded to and read from this folder. Template names built from
        /// queue rows must resolve inside it, as checked by IsInsideFolder.
        /// </summary>
        private string PDfPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\FormPDF";
        /// <summary>
        /// Output folder for filled, data and printable PDFs, their .bat helpers, .png previews and
        /// packing slips. It is also the working folder that generateimage runs cmd.exe in.
        /// </summary>
        private string PrintPDfPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\PrintFiles";

        /// <summary>
        /// Tray numbers kept as strings. They are read from app settings only when a queue comes
        /// back and are parsed with int.Parse at print time; an output tray of "-1" skips printing.
        /// </summary>
        private string PaperSourceTray  = "";
        private string PaperOutPutTray = "";

        /// <summary>
        /// Same rule as the form trays: packing slip trays are parsed at print time, and an output
        /// tray of "-1" skips printing the slip.
        /// </summary>
        private string PackingSlipSourceTray = "";
        private string PackingSlipOutPutTray = "";

        /// <summary>
        /// Read from PackingSlipPrinterName. It is passed both to pg.GetPackingSlip and to PrintPDF
        /// for the slip.
        /// </summary>
        private string PackingSlipPrinterName = "";

        /// <summary>
        /// One license library instance serves every pass. It is used for pattern files, printable
        /// files and control files.
        /// </summary>
        private SmartLicenseLib.PaperLicenseMgr slib;
        /// <summary>
        /// Built once in the constructor from three RegistryHelper.GetRegistry values. Later
        /// changes to those values are not picked up until a new service object is created.
        /// </summary>
        private Settings paperSetting;
        /// <summary>
        /// Built once from paperSetting in the constructor. Every method here shares it for the
        /// queue, license, download, upload, print-info and status calls.
        /// </summary>
        private PageManager pg;

        private int vProcessStep;
        /// <summary>
        /// Static counter starting at 1 and raised only in getPaperQuePrinter. While it is 1 the
        /// printable file keeps the plain source name; afterwards a "Page -N" suffix is added.
        /// </summary>
        private static int queue_number = 1;

        /// <summary>
        /// Set from the PatternFormPrinterName app setting in both objtimer_Elapsed and
        /// GetPaperQueue. It is used for the installed-printer match, the IP lookup,
        /// GeneratePatterPrintFile and PrintPDF.
        /// </summary>
        private string PrinterName;
        /// <summary>
        /// Supply levels copied from pg after pg.GetPrintInfo, with '~' and '%' removed; for
        /// example, "~85%" becomes "85". They stay empty until a status lookup succeeds, and they
        /// keep earlier values if a later lookup fails part way.
        /// </summary>
        private string PrinterTonner = "";
        private string PrinterImagingUnit = "";
        private string PrinterMaintenanceKit = "";
        /// <summary>
        /// Re-read from the 'version' app setting on each pass. The value "1.3.3" turns on the
        /// printer status block and the per-field page number handling.
        /// </summary>
        private string AppVersion = "";

        /// <summary>
        /// Set to false together with a code when a step fails: 400 for the order row read, 401 for
        /// the template download, 403 for the template copy, and 404 for the field fill. QueueStep
        /// holds the "001" to "004" label written into log lines.
        /// </summary>
        private bool QueueStatus = true;
        private int QueueErrorCode = 0;
        private string QueueStep = "000";

        /// <summary>
        /// Designer container created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Runs once when the service object is built. It loads settings, creates pg and slib, and
        /// makes sure the three working folders exist before any timer pass writes to them.
        /// </summary>
        public SmartPageMgr()
        {
            InitializeComponent();

             vProcessStep = 1;
            paperSetting = new Settings();
            paperSetting.setParams(RegistryHelper.GetRegistry("company_code", "SmartPaper"), RegistryHelper.GetRegistry("company_api_url", "SmartPaper"),
                                    RegistryHelper.GetRegistry("company_licensekey", "SmartPaper"), false);

            pg = new PageManager(paperSetting);
            slib = new SmartLicenseLib.PaperLicenseMgr();



            // Each folder is created only when it is missing. Later File.Copy, download and
            // CreateText calls into these folders expect them to exist.
            if (!Directory.Exists(PDfPath))
                Directory.CreateDirectory(PDfPath);
            if (!Directory.Exists(LicensePath))
                Directory.CreateDirectory(LicensePath);

            if (!Directory.Exists(PrintPDfPath))
                Directory.CreateDirectory(PrintPDfPath);

            Logger.Info("SmartPaperManager Processing" + RegistryHelper.GetRegistry("company_code", "SmartPaper"));
            Logger.Info("SmartPaperManager Processing" + RegistryHelper.GetRegistry("company_api_url", "SmartPaper"));
            // Only whether a license key is present is logged: a non-empty key appears as
            // asterisks and a missing one as an empty string.
            Logger.Info("SmartPaperManager Processing" + (string.IsNullOrEmpty(RegistryHelper.GetRegistry("company_licensekey", "SmartPaper")) ? "" : "********"));

        }



        /// <summary>
        /// Reads the interval and starts the polling timer. No queue work happens here; it all runs
        /// in objtimer_Elapsed.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            Logger.Info("SmartPaperMgr Started");
            try
            {
                // ConfigurationSettings.AppSettings returns null for a missing key, and
                // int.Parse(null) throws, so a missing value and a non-numeric value both end in
                // the 15-second default. For example, "30" gives a 30-second interval.
                tsInterval = new TimeSpan(0, 0, int.Parse(ConfigurationSettings.AppSettings["interval"]));

            }
            catch (Exception ex)
            {
                tsInterval = new TimeSpan(0, 0, 15);
                Logger.Error("SmartPaperMgr interval configuration missing " + ex.Message);
                Logger.Info("SmartPaperMgr interval configuration default 15 seconds");


            }



            // Due time and period are both tsInterval, so the first pass starts one interval after
            // OnStart rather than at once. The null state argument reaches objtimer_Elapsed as
            // sender.
            IntervalTimer = new Timer(new TimerCallback(objtimer_Elapsed), null, tsInterval, tsInterval);
            Logger.Info("SmartPaperMgr Paper Service Interval: " + tsInterval.TotalSeconds + "Seconds");


        }


        /// <summary>
        /// One polling pass. It stops the timer, loads registry data into spc, checks that the
        /// configured printer is installed, and runs GetPaperQueue for it before re-arming the
        /// timer.
        /// </summary>
        private void objtimer_Elapsed(object sender)
        {

            Logger.Info("SmartPaperMgr  pulling Paper Queue Processing Start");

            // Stops further callbacks for the length of this pass; the finally block below
            // restores the interval.
            IntervalTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Stays 1 until the printer is matched and becomes 2 just before GetPaperQueue is
            // called. It is reported in the error log to show how far the pass got.
            int vprintStep = 1;
            if (!IsProcessing)
            {
                IsProcessing = true;
                try
                {

                    try
                    {

                        // A fresh instance each pass means registry edits take effect on the next
                        // tick without restarting the service.
                        spc = new SmartPageConfig();

                        spc.GetRegistryData();

                        // Without both a user name and a store code the pass only logs its start
                        // and completion.
                        if (spc.UserName != "" && spc.Storecode != "")
                        {
                            // Installed printer names are compared with String.Equals, which is
                            // exact and case-sensitive, against the configured name.
                            StringCollection namesOfAvailablePrinters = NPapgen.Anoto.Common.Utils.GetAvailablePrinters();

                              PrinterName = ConfigurationSettings.AppSettings["PatternFormPrinterName"];

                            bool printerFound = false;
                            foreach (string lastUsedPrinter in namesOfAvailablePrinters)
                            {

                                // GetPaperQueue is called inside the loop, once for each installed
                                // entry equal to PrinterName.
                                if ((lastUsedPrinter.Equals(PrinterName)))
                                {
                                    vprintStep = 2;
                                    GetPaperQueue();
                                    printerFound = true;
                                }

                            }

                            // With no match, nothing is processed and the config file or driver
                            // name is logged for checking.
                            if (!printerFound)
                            {
                                Logger.Error("Please verify  printer Name configuration in SmartPaperService.exe.config file or Print Driver " + PrinterName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from configuration, the printer list or GetPaperQueue end
                        // here. vprintStep tells whether GetPaperQueue had already been entered.
                        Logger.Error("Fail to pulling Paper Data in Step " + vprintStep + " error :" + ex.Message);
                    }
                }
                finally
                {
                    // The timer is re-armed before IsProcessing is cleared, and this also happens
                    // after a failed pass.
                    IntervalTimer.Change(tsInterval, tsInterval);//restart interval timer
                    IsProcessing = false;
                }
                Logger.Info("SmartPaperMgr  pulling Paper Queue Processing Complete");
            }
            else
                Logger.Info("SmartPaperMgr  pulling Paper Queue Processing Busy");
        }

        private bool SendQueueStatus(bool QueueStatus, int QueueErrorCode)
        {

            if (QueueStatus)
            {

            }
            else
            {

            }
            return QueueStatus;
        }
        /// <summary>
        /// Handles one job from a fixed queue folder. It takes the first .dat file, runs an
        /// external command whose standard output gives three lines (template code, the code passed
        /// as facility_code, and a copy count), and deletes the job file. It then picks the newest
        /// file in the print folder, gets a license row through GetLicenseFile, and asks slib for a
        /// pattern file and printable file before reserving the license with pg.
        /// </summary>
        private void getPaperQuePrinter()
        {


            try
            {
                DirectoryInfo directory = new DirectoryInfo(@"C:\PrinterPlusPlus\Queue");
                // Only .dat files count as jobs; with none, the else branch just logs that nothing
                // is pending.
                FileInfo[] files = directory.GetFiles("*.dat");

                if (files.Length > 0)
                {



                    // files[0] is whichever entry GetFiles happens to list first. Only that one
                    // job is handled per call.
                    string filename = files[0].ToString();
                    string step1 = "";
                    string step2 = "";
                    string printsss = "";
                    string printsss2 = "";

                    string pdf_file_path = @"C:\Program Files (x86)\SmartRxHub\SmartPaperManager\PrintFiles";


                    DirectoryInfo d3direc = new DirectoryInfo(pdf_file_path);
                    string blnkFile1 = "";

                    Logger.Info("GetPaperQueue From Queue Folder");
                    // cmd.exe /c runs the external tool with both output streams redirected, so
                    // its standard output can be read below.
                    Process p = new Process();

                    p.StartInfo.FileName = "cmd.exe";
                    p.StartInfo.Arguments = @"/c C:\PrinterPlusPlus\SmartPrinterCmd.exe";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.Start();
                    // ReadToEnd blocks until the tool closes its standard output, so the lines
                    // below are complete before they are split.
                    string text = p.StandardOutput.ReadToEnd();
                    Console.WriteLine(text);

                    // Output is split on CRLF only. For example, "T1\r\nF2\r\n3\r\n" gives step1
                    // T1, step2 F2 and printsss 3.
                    String[] arrAllLines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);



                    // step1 goes to GetLicenseFile as paper_template_code and step2 as
                    // facility_code, which is the reverse of their order in the output.
                    if (arrAllLines.Length > 0)
                    {

                        step1 = arrAllLines[0].ToString();
                        step2 = arrAllLines[1].ToString();
                        printsss = arrAllLines[2].ToString();
                    }

                    //Read string

                    Logger.Info("Process Started - 1");


                    Logger.Info("Paper_Templete_Code" + step1);

                    //delete the file in queue folder
                    if (File.Exists(@"C:\PrinterPlusPlus\Queue\" + filename))
                    {
                        // The job file is removed before any licensing work, so a later failure
                        // does not leave it for the next pass.
                        File.Delete(@"C:\PrinterPlusPlus\Queue\" + filename);
                    }



                    // Copy count. A non-numeric third line throws here and is logged by the
                    // outermost catch.
                    int print_nos = int.Parse(printsss.ToString());



                    if (Environment.Is64BitOperatingSystem)
                    {
                        d3direc = new DirectoryInfo(@"C:\Program Files (x86)\SmartRxHub\SmartPaperManager\PrintFiles");

                    }



                    Logger.Info("Downloading Licence Process Started");
                    // Exceptions inside this block are caught by the empty catch below and are not
                    // logged.
                    try
                    {

                        // The trailing break makes this loop run its body a single time.
                        while (true)
                        {
                            for (int j = 0; j < print_nos; j++)
                            {

                                // The newest file by LastWriteTime in the print folder is taken as
                                // the job's PDF. An empty folder makes First throw, which ends the
                                // block.
                                var latestFile = d3direc.GetFiles().OrderByDescending(f => f.LastWriteTime).First();    
                                printsss2 = latestFile.ToString();




                                // blnkFile1 rebuilds the full path from PrintPDfPath and the file
                                // name, not from the folder that was searched.
                                blnkFile1 = PrintPDfPath + "\\" + printsss2;
                                Logger.Info("blank Form PDF file : " + blnkFile1);

                                // For copies after the first, the file is duplicated as "Page
                                // -<queue_number><name>.pdf" and the counter moves on. For
                                // example, counter 1 and name Job give "Page -1Job.pdf".
                                if (print_nos > 1)
                                {
                                    if (j > 0)
                                    {
                                        string filenamenoext = Path.GetFileNameWithoutExtension(printsss2);

                                        File .Copy (PrintPDfPath + "\\" + printsss2, PrintPDfPath + @"\Page -" + queue_number.ToString() + filenamenoext + ".pdf");
                                        ++queue_number;

                                    }
                                }


                                // Besides returning the row, GetLicenseFile sets licensefilename
                                // and last_page_address, which the next lines read.
                                DataRow dataRow = GetLicenseFile(step2, step1);
                                string response = "";
                                string licence_code = "";
                                if (dataRow != null)
                                {





                                    // Points LicensePath at the subfolder GetLicenseFile filled
                                    // for this code, so licenseFile names the downloaded .oal
                                    // file.
                                    LicensePath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\PaperLicense\\" + step2;
                                    string licenseFile = LicensePath + "\\" + licensefilename;
                                    Logger.Trace("License Path" + LicensePath);
                                    Logger.Trace("License Path" + licenseFile);
                                    Logger.Trace("licensefilename" + licensefilename);

                                    string license_book_address = "";
                                    if (last_page_address.ToString().Contains("."))
                                    {
                                        license_book_address = last_page_address.ToString().Split('.')[0] + "." + last_page_address.ToString().Split('.')[1] + ".*.*";
                                        Logger.Trace("license_book_address" + license_book_address);
                                    }



                                    licence_code = dataRow["licence_code"].ToString();

                                    // print_nos is passed as the page count, and the last two
                                    // arguments are zero. GetPaperQueue instead passes a page
                                    // number and a queue id there.
                                    response = slib.GeneratePatternFile(LicensePath, licensefilename, licence_code, step1, last_page_address, print_nos, step2,license_book_address,blnkFile1,spc.MachineCode,paperSetting,0,0);

                                    Logger.Info("Page License Address " + response);

                                    Logger.Info("Paper License  Generating Complete......");
                                    // A response containing a dot is taken as a page address and
                                    // gets a printable file. Any other response skips printing,
                                    // but the license is still reserved below.
                                    if (response.Contains("."))
                                    {





                                        Logger.Info("Blank Form File : " + blnkFile1 + " PrintPDF Path" + PrintPDfPath + "\\" + printsss2 + "Print PDf Path " + PrintPDfPath );

                                        // While queue_number is still 1 the printable file keeps
                                        // the source name; otherwise "Page -N" is appended to the
                                        // output name.
                                        if (queue_number == 1)
                                        {
                                            if (slib.GeneratePatterPrintFile(blnkFile1, PrintPDfPath, PrintPDfPath + "\\" + printsss2, response, licenseFile, LicensePath, "smart6", "SmartPrinter"))
                                            {
                                                Logger.Info("Generate Pattern Print File");
                                            }
                                        }
                                        else
                                        {
                                            if (slib.GeneratePatterPrintFile(blnkFile1, PrintPDfPath, PrintPDfPath + "\\" + printsss2 + "Page -" + queue_number.ToString(), response, licenseFile, LicensePath, "smart6", "SmartPrinter"))
                                            {
                                                Logger.Info("Generate Pattern Print File");
                                            }
                                        } 




                                    }

                                    // The reserve call runs whether or not a printable file was
                                    // produced, and its result only chooses the log line.
                                    if (pg.ReserveLicense(response, step2, licence_code, step1, "Print", spc.MachineCode, 0, 0))
                                    {
                                        Logger.Info("Papertransaction Status updating");
                                    }
                                    else
                                    {
                                        Logger.Info("Papertransaction Status updating Failed..");
                                    }

                                    break;
                                }
                                else
                                {
                                    // This branch runs when no license row came back, so response
                                    // and licence_code are still empty strings when they are
                                    // logged and passed to CloseLicense.
                                    Logger.Error("License Generation Failed" + response);

                                    // The queue file is deleted again below in case it still
                                    // exists.
                                    pg.CloseLicense(step2, step1, licence_code, spc.MachineCode);
                                    //close license
                                    if (File.Exists(@"C:\PrinterPlusPlus\Queue\" + filename))
                                    {
                                        File.Delete(@"C:\PrinterPlusPlus\Queue\" + filename);
                                    }

                                    break;

                                }

                            }

                            break;



                        }



                    }
                    catch (Exception ex)
                    {

                    }


                }
                else
                {

                    Logger.Info("No Queue are pending...");
                }



            }
            catch (Exception ex)
            {
                Logger.Error("Error Occured " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one full pass over the queue. It does an optional printer status lookup and fetches
        /// the queue DataSet. Then, for each order row, it downloads the template; for each
        /// resident and each ordered copy it fills, licenses, stamps, uploads, prints and reserves;
        /// and per order it prints a packing slip, copies the log and updates the status.
        /// Exceptions not caught inside end in the final catch, which stops the rest of the pass.
        /// </summary>
        private void GetPaperQueue()
        {

            Logger.Info("SmartPaperMgr Processing Store Code :" + spc.Storecode + " Machine Code :" + spc.MachineCode + "Paper User :" + spc.UserName);

            try
            {

                // vProcessStep moves from 2 to 5 as the pass advances through settings, orders and
                // pages.
                vProcessStep = 2;

                // A missing version setting leaves AppVersion null; the Equals call below then
                // throws into the outer catch and the pass ends.
                AppVersion = ConfigurationSettings.AppSettings["version"];



                // Printer details default to empty strings, which is what pg.GetPaperQueue
                // receives when the status block is skipped or fails early.
                string QosMode = "OFF";

                string printer_ip = "";
                string printerinfo = "";
                string printer_model = "";



                try
                {
                   // The ?? operator keeps a missing key at "OFF". Only the exact value "ON"
                   // enables the printer status lines in each order's log.
                   QosMode = ConfigurationSettings.AppSettings["QosMode"] ?? "OFF";

                }
                catch (Exception e)
                {
                    QosMode = "OFF";
                }



                string step = ("2.0");
                // The status block also runs for version 1.3.3 when QosMode is "OFF". QosMode
                // itself is only changed here, back to "OFF", when the block fails.
                if (AppVersion.Equals("1.3.3") || QosMode.Equals("ON")  )
                {

                    try
                    {
                        // step records the sub-step reached, so the catch below can log where the
                        // lookup stopped.
                        step = ("2.1 : Get Config Parameter PatternFormPrinterName & PatternFormPrinterModel");
                        PrinterName = ConfigurationSettings.AppSettings["PatternFormPrinterName"];
                        printer_model = ConfigurationSettings.AppSettings["PatternFormPrinterModel"];

                        step = ("2.2 : Get Printer IP");

                        SmartPDFLib.PDFPrint prnLib = new PDFPrint();

                        Logger.Info("SmartPaperManager PrinterName" + PrinterName);
                        // The IP found for the configured printer is what pg.GetPrintInfo is asked
                        // about. It is also sent with the queue request.
                        printer_ip = prnLib.GetPrinterIPInfo(PrinterName);
                        Logger.Info("SmartPaperManager PrinterIP" + printer_ip);

                        step = ("2.3 :GetPrintInfo");

                        // printerinfo is copied into each order's log only while QosMode is "ON"
                        // and the text is not empty.
                        printerinfo = pg.GetPrintInfo(printer_ip);



                        Logger.Info("SmartPaperManager PrinterInfo" + printerinfo);


                        Logger.Debug("SmartPaperManager PrinterTonner" + pg.Tonner);
                        Logger.Debug("SmartPaperManager PrinterImagingUnit" + pg.ImagingUnit);
                        Logger.Debug("SmartPaperManager PrinterMaintenanceKit" + pg.MaintenanceKit);

                        step = ("2.4 :GetPrintParameter Cleanup" );
                        // Cleanup example: "~85%" becomes "85". These values read pg after
                        // GetPrintInfo, so the order of these calls matters.
                        PrinterTonner =pg.Tonner.Replace("~", "").Replace("%", "");
                        PrinterImagingUnit =pg.ImagingUnit.Replace("~", "").Replace("%", "");
                        PrinterMaintenanceKit = pg.MaintenanceKit.Replace("~", "").Replace("%", "");

                        step = ("2.5 :GetPrintParameter Completed" );
                        Logger.Debug("SmartPaperManager PrinterTonner" + PrinterTonner);
                        Logger.Debug("SmartPaperManager PrinterImagingUnit" + PrinterImagingUnit);
                        Logger.Debug("SmartPaperManager PrinterMaintenanceKit" + PrinterMaintenanceKit);


                    }
                    catch (Exception ex)
                    {
                        // On any failure the mode drops to "OFF". printer_ip and printerinfo keep
                        // whatever was set before the failure and are still sent with the queue
                        // request.
                        QosMode = "OFF";
                        Logger.Error(step + ex.Message);

                    }

                 Logger.Info(step + "QosMode: " + QosMode);
                }



                // The third argument is always an empty string here. The printer and supply values
                // are empty strings unless the status block set them.
                DataSet queue = pg.GetPaperQueue(spc.Storecode, spc.UserName, ""
                                                , spc.MachineCode,QosMode,printer_ip,PrinterName,printer_model,
                                                PrinterTonner,PrinterImagingUnit,PrinterMaintenanceKit);

                // A null result skips all tray and printer setting reads and only logs a count of
                // zero.
                if (queue != null)
                {
                    // Tray and printer settings are read once per pass that returns a queue, and
                    // they stay in the fields for later passes.
                    PackingSlipPrinterName = ConfigurationSettings.AppSettings["PackingSlipPrinterName"];
                    PaperSourceTray = ConfigurationSettings.AppSettings["PatternFormSourceTray"];

                    PackingSlipSourceTray = ConfigurationSettings.AppSettings["PackingSlipSourceTray"];
                    PaperOutPutTray = ConfigurationSettings.AppSettings["PatternFormOutPutTray"];

                    PackingSlipOutPutTray = ConfigurationSettings.AppSettings["PackingSlipOutPutTray"];


                    Logger.Info("SmartPaperManager PaperSourceTray" + PaperSourceTray);
                    Logger.Info("SmartPaperManager PaperOutPutTray" + PaperOutPutTray);

                    Logger.Info("SmartPaperManager PackingSlipSourceTray" + PackingSlipSourceTray);
                    Logger.Info("SmartPaperManager PackingSlipOutPutTray" + PackingSlipOutPutTray);
                    Logger.Info("SmartPaperManager PrinterName" + PrinterName);



                    // A DataSet with no tables produces no work and no log line.
                    if (queue.Tables.Count > 0)
                    {
                        //Temporary Log
                        string strLogPath = @"C:\\logs\queue.log";
                        // The shared queue.log is deleted at the start of each such pass and later
                        // copied per order to Queue-<id>.log. A failed delete is ignored.
                        try
                        {
                            if (File.Exists(strLogPath))
                            {
                                File.Delete(strLogPath);
                            }
                        }
                        catch (Exception ex)
                        {

                        }

                        // The DataSet must contain tables named patternOrderData, patientData and
                        // paperTypeFieldsData. DataTableCollection returns null for a missing
                        // name, and the next member access throws into the outer catch.
                        Logger.Info("SmartPaperManager Paper Request Queue Count:" + queue.Tables["patternOrderData"].Rows.Count);



                        vProcessStep = 3;
                        // Every row of patientData is processed for every order row. Nothing here
                        // filters residents by order.
                        foreach (DataRow drQueue in queue.Tables["patternOrderData"].Rows)
                        {
                            Logger.Trace("SmartPaperManager Paper Queue Request #:" + drQueue["id"].ToString());
                            QueueStep = "001";
                            // These locals are reset for each order. page_count numbers the pages
                            // of the whole order across all of its residents.
                            string QueueID = "";
                            string FormTemplateCode="";
                            string FormFacilityCode="";
                            string FormUnit="";
                            string FormPaperTypeCode="";
                            string FormPageCode="";
                            string FormStoreCode="";
                            string FormBatchCode="";
                            string FormPageVersionCode="";
                            string PDfPageName="";
                             string PDfPageFile="";
                             int page_count = 0;
                             int queue_id =0;


                            // step1 marks the sub-step inside the current QueueStep, so error
                            // lines read like 001-3.
                            string step1 = "000";
                            // A second logger named t2 receives the per-order trail; where it
                            // writes is set in the NLog configuration.
                            Logger logger1 = LogManager.GetLogger("t2");
                            logger1.Info("*****Step " + QueueStep + ": AppVersion: " + AppVersion);
                            logger1.Info("*****Step " + QueueStep + ": QosMode: " + QosMode);
                            // Printer model and status go into each order's trail only when
                            // QosMode is "ON" and a status string was returned.
                            if (QosMode.Equals("ON"))
                            {
                                if (printerinfo != "")
                                {
                                    logger1.Info("*****Step " + QueueStep +": Printer  Status ****** ");
                                    logger1.Info("Printer  Model : " + printer_model);
                                    logger1.Info("Printer  Status : " + printerinfo);
                                    logger1.Info("*****Step " + QueueStep +": Printer  Status ****** ");
                                }
                            }

                            try
                            {
                               step1 = "1";
                                // A non-numeric id throws here; the catch records code 400 and
                                // moves on to the next order row.
                                queue_id = int.Parse(drQueue["id"].ToString());
                                step1 = "2";
                                logger1.Info("*****Step " + QueueStep + ": Paper Queue Request  Information****** ");
                                logger1.Info("Queue # " + drQueue["id"].ToString());
                                logger1.Info("StoreCode " + drQueue["store_code"].ToString());
                                logger1.Info("Facility Name: " + drQueue["facility_name"].ToString());
                                logger1.Info("Unit Name: " + drQueue["unit_name"].ToString());

                                logger1.Info("Batch Code   : " + drQueue["batch_code"].ToString());
                                step1 = "3";

                                logger1.Info("Paper Form Type : " + drQueue["paper_type_code"].ToString());
                                logger1.Info("Paper Template Code: " + drQueue["paper_template_code"].ToString());
                                logger1.Info("Paper Version   : " + drQueue["paper_version"].ToString());
                                logger1.Info("Paper Pdf File   : " + drQueue["pdf_file"].ToString());
                                logger1.Info("Paper Type Version Code   : " + drQueue["version"].ToString());

                              logger1.Info("*****Step " + QueueStep + ": Paper Queue Request  Information****** ");

                                step1 = "4";

                                QueueID = drQueue["id"].ToString();
                                // The template file name is paper_type_version_code plus ".pdf";
                                // for example, "V12" gives "V12.pdf". A value that resolves
                                // outside PDfPath, such as one starting with ..\, is rejected with
                                // code 400.
                                string templateFileName = drQueue["paper_type_version_code"].ToString() + ".pdf";
                                if (!IsInsideFolder(PDfPath, PDfPath + "\\" + templateFileName))
                                {
                                    throw new ArgumentException("Invalid paper type version code: " + drQueue["paper_type_version_code"].ToString());
                                }
                                FormTemplateCode = templateFileName;

                                // The column-to-variable mapping is used as written:
                                // FormFacilityCode takes paper_template_code, FormUnit takes
                                // paper_type_code, FormPaperTypeCode takes facility_code and
                                // FormPageCode takes unit_code. Later calls depend on this exact
                                // mapping.
                                FormFacilityCode = drQueue["paper_template_code"].ToString();
                                FormUnit= drQueue["paper_type_code"].ToString();
                                FormPaperTypeCode = drQueue["facility_code"].ToString();
                                FormPageCode = drQueue["unit_code"].ToString();
                                FormStoreCode = drQueue["store_code"].ToString();

                                FormBatchCode = drQueue["batch_code"].ToString();

                                FormPageVersionCode = drQueue["paper_type_version_code"].ToString();

                                PDfPageName = PDfPath + "\\" + FormTemplateCode;
                                // The download URL for the template; PDfPageName is built here,
                                // but the later steps work from FormTemplateCode.
                                PDfPageFile =  drQueue["pdf_file_url"].ToString();


                                vProcessStep = 4;
                            }
                            catch (Exception ex)
                            {
                                // Any failure while reading this order row skips the whole order,
                                // including its packing slip and status update.
                                QueueStatus = false;
                                QueueErrorCode = 400;//Queue Information parameter error

                                logger1.Error("*****Step " + QueueStep + "-" + step1 + ": Error Code:" + QueueErrorCode + " Paper Queue Request  Information -Failed:  ***** ");
                                logger1.Error("*****Step " + QueueStep + "-" + step1 + ": Error Message: " + ex.Message);
                                logger1.Trace("*****Step " + QueueStep + "-" + step1 + ": Error Details: Queue Count " + queue.Tables["patternOrderData"].Rows.Count + "Queue Detail" + drQueue.ItemArray.ToString());

                                SendQueueStatus(QueueStatus, QueueErrorCode);


                                Logger.Error("*****Step " + QueueStep + ": Error Code:" + QueueErrorCode + " Paper Form Downloading -Failed:  ***** " + ex.Message);
                                // continue moves to the next order row. Fields set before the
                                // failure are discarded with this iteration's locals.
                                continue;




                            }

                            try
                            {
                                QueueStep = "002";

                                Logger.Trace("BlankFormFile File URL  : " + PDfPageFile);
                                // Downloads the template into PDfPath under the checked
                                // FormTemplateCode name.
                                pg.GetDownloadPDFForm(PDfPageFile, FormTemplateCode, PDfPath);

                                logger1.Info("*****Step " + QueueStep + ": Paper Form Downloading -Complete****** ");

                                Logger.Info("*****Step " + QueueStep + ": Paper Form Downloading -Complete****** ");

                            }
                            catch (Exception ex)
                            {

                                // Unlike a row read failure, a failed download does not skip the
                                // order. Processing goes on and uses whatever template file
                                // already exists in PDfPath.
                                QueueStatus = false;
                                QueueErrorCode = 401;//Blank Form file missing on server

                                logger1.Error("*****Step " +  QueueStep + ": Error Code:" + QueueErrorCode + " Paper Form Downloading -Failed:  ***** ");
                                logger1.Error("*****Step " +  QueueStep + ": Error Message: " + ex.Message);
                                logger1.Trace("*****Step " +  QueueStep + ": Error Details: BlankFormFile File URL  : " + PDfPageFile);

                                SendQueueStatus(QueueStatus, QueueErrorCode);

                                Logger.Error("*****Step " +  QueueStep + ": Error Code:" + QueueErrorCode + " Paper Form Downloading -Failed:  ***** " + ex.Message);

                            }

                            QueueStep = "003";
                            logger1.Info("*****Step " +  QueueStep + ": Paper Order Information****** ");

                            // order_type only selects a log line here; it does not change how the
                            // rows are processed.
                            string queue_type = drQueue["order_type"].ToString();
                            if (queue_type.Trim().Equals("0"))
                            {
                                logger1.Info("Queue Type# Blank Form");
                            }
                            if (queue_type.Trim().Equals("1"))
                            {
                                logger1.Info("Queue Type# All Resident");
                            }
                            if (queue_type.Trim().Equals("2"))
                            {
                                logger1.Info("Queue Type# Selected Residents");
                            }

                            logger1.Info("Page Qty # " + drQueue["order_qty"].ToString());
                            logger1.Info("Residents # " + queue.Tables["patientData"].Rows.Count.ToString());

                            logger1.Info("*****Step " + QueueStep + ": Paper Order Information****** ");


                            QueueStep = "004";
                            logger1.Info("*****Step " +  QueueStep + ": Paper Transaction Processing****** ");


                            // Number of copies per resident. A non-numeric order_qty throws
                            // outside every inner try and ends the whole pass in the outer catch.
                            int orderqty_pc = (int.Parse(drQueue["order_qty"].ToString()));

                            // Eight quoted slots joined by fixed delimiters. For example, name
                            // fname, value Ann, top 10, left 20, font Arial, size 9 and colour
                            // black give "fname"@"1":"Ann" # "10"$"20"^"Arial"*"9"%"black".
                            string FormDataTemplate = "\"{0}\"@\"{1}\":\"{2}\" # \"{3}\"$\"{4}\"^\"{5}\"*\"{6}\"%\"{7}\"";
                            if (AppVersion == "1.3.3")
                            {

                                // In version 1.3.3 a ninth slot is appended. The 1.3.3 field
                                // branch below resets the template to the eight-slot form before
                                // it formats anything.
                                FormDataTemplate = "\"{0}\"@\"{1}\":\"{2}\" # \"{3}\"$\"{4}\"^\"{5}\"*\"{6}\"%\"{7}\"~\"{8}\"";
                                Logger .Debug ("FormDataTemplate" + FormDataTemplate );
                            }


                            // meta_data and queue_mode are declared per order and overwritten for
                            // each resident and page before the upload calls read them.
                            string meta_data = "";
                            string queue_mode="1";
                            // Each resident row becomes orderqty_pc pages; zero or a negative
                            // quantity produces no pages for that resident.
                            foreach (DataRow drPage in queue.Tables["patientData"].Rows)
                            {

                                 step1 = "1";
                                 logger1.Info("*****Step " +  QueueStep + "-" + step1 + ": Paper Transaction Information****** ");



                                queue_mode = "";
                                int field_no = 0;

                                // A row with an empty patient_fname is treated as a blank form,
                                // and queue_mode "" is sent with its uploads.
                                if (drPage["patient_fname"].ToString() != "")
                                {
                                    logger1.Info("Resident Name : " + drPage["patient_fname"].ToString() + "  " + drPage["patient_lname"].ToString() + " Paper Printing Started");
                                    queue_mode = "1";
                                }
                                else
                                {
                                    logger1.Info("Blank Form Paper Printing Started");
                                    queue_mode = "";// no patient informaion only blank formm

                                }



                                step1 = "2";
                                // Stays 0 unless a page_cnt field is formatted under version
                                // 1.3.3. In that case it carries that page's number into the
                                // license and upload calls.
                                int page_count_p = 0;
                                for (int i = 1; i <= orderqty_pc; i++)
                                {
                                    ++page_count;
                                    logger1.Info("******* Paper Transaction  #****** " + page_count);

                                    NameValueCollection pagedata = new NameValueCollection();

                                    // Example: id 7, page_count 3, paper_type_code A, version 2
                                    // and patient_code P9 give "Paper-7-3-A2-P9.pdf".
                                    string PdfOutFileName = "Paper-" + drQueue["id"].ToString() + "-" + page_count + "-" + drQueue["paper_type_code"].ToString() + drQueue["version"].ToString() + "-" + drPage["patient_code"].ToString() + ".pdf";


                                    try
                                    {


                                        // Clone copies only the schema, so ImportRow yields a
                                        // one-row table. Its indented JSON becomes meta_data for
                                        // both uploads.
                                        DataTable patientdata = queue.Tables["patientData"].Clone();
                                        patientdata.ImportRow(drPage);
                                        meta_data = JsonConvert.SerializeObject(patientdata, Newtonsoft.Json.Formatting.Indented);

                                        Logger.Info("meta_data" + meta_data);



                                        vProcessStep = 5;
                                        step1 = "3";
                                        logger1.Info("Resident Name " + drPage["patient_fname"].ToString() + "  " + drPage["patient_lname"].ToString() + " Resident Info updating in BlankForm Started");

                                        logger1.Info("Resident PDF" + PrintPDfPath + "\\" + PdfOutFileName);

                                        Logger.Info("Blank Form PDF" + PDfPath + "\\" + FormTemplateCode);
                                        Logger.Info("Resident PDF" + PrintPDfPath + "\\" + PdfOutFileName);

                                        string pattern_file_path1 = PDfPath + "\\" + FormTemplateCode;
                                        string resident_file_path1 = PrintPDfPath + "\\" + PdfOutFileName;
                                        // Replace changes every dot, so "Paper-7-3-A2-P9.pdf"
                                        // gives "Paper-7-3-A2-P9-Data.pdf", and the -PS name is
                                        // built the same way. A dot inside any code in the name
                                        // would also be replaced.
                                        string resident_file_path2 = PrintPDfPath + "\\" + PdfOutFileName.Replace(".", "-Data.");

                                        string resident_file_path3 = PrintPDfPath + "\\" + PdfOutFileName.Replace(".", "-PS.");

                                        // The .bat and .png names are derived from the same output
                                        // name, with a -mt suffix marking the ones built from the
                                        // -Data file.
                                        string batch_file = PrintPDfPath + "\\" + PdfOutFileName.Replace(".pdf", ".bat");
                                        string batch_file1 = PrintPDfPath + "\\" + PdfOutFileName.Replace(".pdf", "-mt.bat");

                                        string im = PrintPDfPath + "\\" + PdfOutFileName.Replace(".pdf", ".png");
                                        string imm = PrintPDfPath + "\\" + PdfOutFileName.Replace(".pdf", "-mt.png");

                                        // Both the template and the output path must resolve
                                        // inside their folders. Otherwise the throw is caught
                                        // further down and stops this resident's remaining copies.
                                        if (!IsInsideFolder(PDfPath, pattern_file_path1) || !IsInsideFolder(PrintPDfPath, resident_file_path1))
                                        {
                                            throw new ArgumentException("Invalid form file name: " + PdfOutFileName);
                                        }

                                        // Overwrite is on, so every copy starts from a fresh
                                        // template even if an earlier run left a file with the
                                        // same name.
                                        File.Copy(pattern_file_path1, resident_file_path1, true);

                                        if (File.Exists(resident_file_path1))
                                        {
                                            step1 = "4";
                                            Logger.Info("Patient Name " + drPage["patient_fname"].ToString() + "  " + drPage["patient_lname"].ToString() + " Resident Paper Form Preparing ");
                                            try
                                            {
                                                // Only fields whose paper_field_name is also a
                                                // column of patientData and whose value is non-empty
                                                // are written, keyed field-N with N from field_no.
                                                // Fields without a column are skipped without a log
                                                // line, and empty values log "information missing".
                                                foreach (DataRow drPPTFile in queue.Tables["paperTypeFieldsData"].Rows)
                                                {
                                                    if (queue.Tables["patientData"].Columns.Contains(drPPTFile["paper_field_name"].ToString()))
                                                    {
                                                        if (drPage[drPPTFile["paper_field_name"].ToString()].ToString() != "")
                                                        {
                                                            string patientitem = "";
                                                            if (AppVersion.Equals("1.3.3"))
                                                            {


                                                                Logger.Debug("v 1.3.3 -new" + FormDataTemplate);
                                                                FormDataTemplate = "\"{0}\"@\"{1}\":\"{2}\" # \"{3}\"$\"{4}\"^\"{5}\"*\"{6}\"%\"{7}\"";
                                                                Logger.Debug("print_text_mode" + drPPTFile["print_text_mode"].ToString());
                                                                string value = drPage[drPPTFile["paper_field_name"].ToString()].ToString();

                                                                try
                                                                {
                                                                    // Example for page_cnt: the value "10" on the second
                                                                    // copy (i = 2) becomes "12" and is stored in
                                                                    // page_count_p. A non-numeric value throws, is
                                                                    // caught, and the text is used unchanged.
                                                                    if (drPPTFile["paper_field_name"].ToString().Equals("page_cnt"))
                                                                    {
                                                                        value = (int.Parse(value) + i).ToString();
                                                                        page_count_p= int.Parse(value);
                                                                        Logger.Debug("PatientPageNum" + page_count_p.ToString());
                                                                    }
                                                                }
                                                                catch (Exception jx)
                                                                {
                                                                    Logger.Debug("print_text_mode" + drPPTFile["print_text_mode"].ToString());
                                                                }



                                                                // Top, left and font values are passed as objects,
                                                                // so string.Format uses their own ToString output.
                                                                patientitem = string.Format(FormDataTemplate,

                                                                    drPPTFile["paper_field_name"].ToString(),

                                                                    1,
                                                                    value,
                                                                    drPPTFile["paper_field_top"],
                                                                    drPPTFile["paper_field_left"],
                                                                    drPPTFile["font_name"],
                                                                    drPPTFile["font_size"],
                                                                    drPPTFile["font_color"]
                                                                );


                                                                Logger.Debug("patientitem" + patientitem);
                                                            }
                                                            else
                                                            {
                                                                Logger.Debug("old" + FormDataTemplate);
                                                                // Before version 1.3.3 the raw cell value is
                                                                // formatted, with no page_cnt adjustment.
                                                                patientitem = string.Format(FormDataTemplate,

                                                                    drPPTFile["paper_field_name"].ToString(),
                                                                    1,
                                                                    drPage[drPPTFile["paper_field_name"].ToString()],
                                                                    drPPTFile["paper_field_top"].ToString(),
                                                                    drPPTFile["paper_field_left"].ToString(),
                                                                    drPPTFile["font_name"].ToString(),
                                                                    drPPTFile["font_size"].ToString(),
                                                                    drPPTFile["font_color"].ToString()
                                                                );
                                                            }

                                                            pagedata.Add("field-" + field_no.ToString(), patientitem);

                                                            Logger.Trace("FieldInfo" + patientitem);
                                                            field_no++;
                                                        }
                                                        else
                                                            Logger.Error("FieldInfo" + drPPTFile["paper_field_name"].ToString() + "information missing");
                                                    }
                                                }


                                                // pg.PrintPaperPDF receives the copied file, the
                                                // -Data path and the collected fields. The -Data
                                                // file is what the preview image and license steps
                                                // read next.
                                                pg.PrintPaperPDF(PrintPDfPath + "\\" + PdfOutFileName,
                                                                     resident_file_path2,
                                                                    pagedata);


                                                logger1.Info("Patient Name " + drPage["patient_fname"].ToString() + "  " + drPage["patient_lname"].ToString() + " Patient Info updating in BlankForm Completed");

                                            }
                                            catch (Exception ex)
                                            {

                                                // A failed fill is logged as code 404, but the
                                                // license, pattern and upload steps below still run
                                                // for this page.
                                                QueueStatus = false;
                                                QueueErrorCode = 404;//Resident PDF File Generating Failed

                                                logger1.Error("*****Step " +  QueueStep + "-" + step1 + ": Error Code:" + QueueErrorCode + " Generating Resident PDF File -Failed:  ***** ");
                                                logger1.Error("*****Step " +  QueueStep + "-" + step1 + ": Error Message: " + ex.Message);
                                                logger1.Error("*****Step " +  QueueStep + "-" + step1 + ": Error Details: Paper Transaction  : " + page_count);
                                                SendQueueStatus(QueueStatus, QueueErrorCode);
                                                Logger.Error("*****Step " +  QueueStep + ": Error Code:" + QueueErrorCode + " Generating Resident PDF File -Failed:  ***** " + ex.Message);



                                            }

                                            logger1.Info("Downloading License Process Started......");

                                            // Each path through the body ends in break, so this
                                            // loop runs at most once per page.
                                            while (true)
                                            {

                                                try
                                                {

                                                    // FormPaperTypeCode holds facility_code and
                                                    // FormFacilityCode holds paper_template_code, which
                                                    // matches GetLicenseFile's parameter order. The call
                                                    // also refreshes licensefilename and
                                                    // last_page_address.
                                                    DataRow dataRow = GetLicenseFile(FormPaperTypeCode, FormFacilityCode);


                                                    if (dataRow != null)
                                                    {
                                                        string response = "";
                                                        string licence_code = "";



                                                        // Points LicensePath at the subfolder GetLicenseFile
                                                        // just filled, so licenseFile names the .oal file
                                                        // downloaded there.
                                                        LicensePath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\PaperLicense\\" + FormPaperTypeCode;
                                                        string licenseFile = LicensePath + "\\" + licensefilename;


                                                        Logger.Trace("License Path" + LicensePath);
                                                        Logger.Trace("License Path" + licenseFile);
                                                        Logger.Trace("licensefilename" + licensefilename);
                                                        string license_book_address = "";


                                                        logger1.Info("Download License Process Complete......");


                                                        logger1.Info("License Last Page Print:" + last_page_address);
                                                        if (last_page_address.ToString().Contains("."))
                                                        {
                                                            license_book_address = last_page_address.ToString().Split('.')[0] + "." + last_page_address.ToString().Split('.')[1] + ".*.*";
                                                            Logger.Trace("license_book_address" + license_book_address);
                                                        }


                                                        Logger.Trace("metaimagepath" + imm);
                                                        Logger.Info("Form Background Image Generating Started......");

                                                        // Two previews are made: im from the blank template
                                                        // and imm from the filled -Data PDF, both from page
                                                        // 1 and each through its own .bat file.
                                                        generateimage(pattern_file_path1, 1, batch_file, im, PrintPDfPath);
                                                        generateimage(resident_file_path2, 1, batch_file1, imm, PrintPDfPath);

                                                        Logger.Info("Form Background Image Generating Complete......");
                                                        logger1.Info("Form Background Image Generating Complete......");


                                                        licence_code = dataRow["licence_code"].ToString();

                                                        logger1.Info("Paper License  Generating Start......");
                                                        Logger.Info("Paper License  Generating Start......");


                                                        // Count 1 is passed per page, and page_count_p and
                                                        // queue_id identify this page and order to the
                                                        // license library.
                                                        response = slib.GeneratePatternFile(LicensePath, licensefilename, licence_code, 
                                                            FormFacilityCode, last_page_address, 1,
                                                            FormPaperTypeCode, license_book_address,
                                                            resident_file_path2, spc.MachineCode, paperSetting, page_count_p, queue_id);


                                                        logger1.Info("Page License Address " + response);

                                                        logger1.Info("Page License Address " + response);


                                                        logger1.Info("Paper License  Generating Complete......");
                                                        Logger.Info("Page License Address " + response);
                                                        Logger.Info("Paper License  Generating Complete......");
                                                        // Only a response containing a dot goes on to the
                                                        // printable file, uploads, printing and reserve. Any
                                                        // other response closes the license.
                                                        if (response.Contains("."))
                                                        {


                                                            logger1.Info("Pattern Paper Generating Start......");

                                                            // Writes the printable -PS file from the -Data file.
                                                            // Uploads, printing and reserve run only when this
                                                            // returns true.
                                                            if (slib.GeneratePatterPrintFile(resident_file_path2, PrintPDfPath, resident_file_path3, response, licenseFile, LicensePath, "smart6", PrinterName))
                                                            {
                                                                logger1.Info("Pattern Paper Generating Complete......");
                                                                Logger.Info("Pattern Paper Generating Complete......");


                                                                logger1.Info("BackgroundFile - Uploading Start" + response);
                                                                Logger.Info("BackgroundFile - Uploading Start" + response);

                                                                bool isUploaded = false;
                                                                // The timestamp is local time formatted as
                                                                // yyyy-MM-dd HH:mm:ss, and im, the template preview,
                                                                // is sent with this call.
                                                                isUploaded = pg.CreatePaperInfo(FormPaperTypeCode, FormPageCode, response, DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"), FormUnit, FormStoreCode, "SmartPaper", im, "1", FormBatchCode, meta_data, FormPageVersionCode, queue_mode, page_count, page_count_p, queue_id);

                                                                // CreateMetaInfo, which sends the -Data preview imm,
                                                                // runs only after CreatePaperInfo succeeds.
                                                                // isUploaded ends up false if either call fails.
                                                                if (isUploaded)
                                                                {
                                                                    Logger.Info("MetaFile - Uploading Start" + response);
                                                                    isUploaded = pg.CreateMetaInfo(FormPaperTypeCode, FormPageCode, response, DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"), FormUnit, FormStoreCode, "SmartPaper", imm, "1", FormBatchCode, meta_data, FormPageVersionCode, queue_mode, page_count, page_count_p, queue_id);
                                                                    if (isUploaded)
                                                                    {
                                                                        Logger.Info("MetaFile - Uploading Complete" + response);
                                                                        logger1.Info("MetaFile - Uploaded" + response);
                                                                    }
                                                                    else
                                                                    {
                                                                        Logger.Error("MetaFile - Uploading Failed" + response);
                                                                        logger1.Error("MetaFile - Uploading Failed" + response);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    Logger.Error("BackgroundFile - Uploading Failed" + response);
                                                                    logger1.Error("BackgroundFile - Uploading Failed" + response);
                                                                }


                                                                if (isUploaded)
                                                                {
                                                                    logger1.Info("BackgroundFile - Uploading Complete" + response);

                                                                    logger1.Info("Pattern Paper Printing  Start" + response);
                                                                    logger1.Info("Pattern Paper Printing  Start......");

                                                                    // An output tray of "-1" skips printing and leaves
                                                                    // isUploaded true. Otherwise isUploaded becomes
                                                                    // PrintPDF's result, and both tray strings must
                                                                    // parse as integers.
                                                                    if (PaperOutPutTray != "-1")
                                                                    {
                                                                        SmartPDFLib.PDFPrint prn = new PDFPrint();
                                                                        isUploaded = prn.PrintPDF(resident_file_path3, PrinterName, int.Parse(PaperSourceTray), int.Parse(PaperOutPutTray));
                                                                    }


                                                                    if (isUploaded)
                                                                    {
                                                                        logger1.Info("Pattern Paper Printing  Complete......");
                                                                    }


                                                                    logger1.Info("BackgroundFile - Uploading Complete" + response);
                                                                    Logger.Info("BackgroundFile - Uploading Complete" + response);



                                                                    //update license in paper_transaction file
                                                                    Logger.Trace("Paper Tranascation Status Updating # " + page_count + " Start...");
                                                                    logger1.Trace("Paper Tranascation Status Updating # " + page_count + " Start...");



                                                                    // The license is reserved after a successful upload
                                                                    // whether or not printing succeeded; the print
                                                                    // result only chooses a log line.
                                                                    if (pg.ReserveLicense(response, FormPaperTypeCode, licence_code, FormFacilityCode, "Print", spc.MachineCode, 0, 0))
                                                                    {
                                                                        logger1.Trace("Paper Tranascation Status Updating # " + page_count + " Complete...");
                                                                        Logger.Trace("Paper Tranascation Status Updating # " + page_count + " Complete...");
                                                                    }
                                                                    else
                                                                    {

                                                                        logger1.Trace("Paper Tranascation Reserve License Updating #  " + page_count + "Failed...");
                                                                        Logger.Error("Paper Tranascation Status Updating #  " + page_count + "Failed...");
                                                                    }



                                                                }
                                                                else
                                                                {

                                                                    logger1.Error("BackgroundFile - Uploaded -Failed" + response);
                                                                    Logger.Error("BackgroundFile - Uploaded -Failed" + response);

                                                                }


                                                            }

                                                            // A response containing a dot always ends the
                                                            // license loop here, whether or not the printable
                                                            // file was produced.
                                                            break;

                                                        }
                                                        else
                                                        {

                                                            logger1.Error("License Generation Failed" + response);
                                                            Logger.Error("License Generation Failed" + response);



                                                            // CloseLicense receives the same code order as
                                                            // GetLicenseFile, with the licence code of the row
                                                            // that produced the response.
                                                            pg.CloseLicense(FormPaperTypeCode, FormFacilityCode, licence_code, spc.MachineCode);


                                                            break;

                                                        }

                                                        logger1.Info("Download License Process Complete......");
                                                        Logger.Info("Patient Name " + drPage["patient_fname"].ToString() + "  " + drPage["patient_lname"].ToString() + " Paper Form Complete ");

                                                    }
                                                    else
                                                    {
                                                        // GetLicenseFile returned null, which happens when
                                                        // there is no row, a failed download, a control file
                                                        // failure or any exception inside it. This page gets
                                                        // no license and the loop ends.
                                                        Logger.Error("License Generation Failed" + page_count);
                                                        Logger.Info("License not found error");

                                                        logger1.Info("Download License Process Failed......");
                                                        break;

                                                    }

                                                }
                                                catch (Exception ex)
                                                {

                                                    // An exception in any licensing, image, upload or
                                                    // print step lands here and ends this page's license
                                                    // loop. The next copy still runs.
                                                    Logger.Info("License not found error" + ex.Message);

                                                    logger1.Info("Download License Process Failed......");
                                                    break;
                                                }

                                            }




                                        }
                                        else
                                        {


                                            // The copy did not produce the output file, so this
                                            // page skips the fill and license steps and is logged
                                            // as code 403.
                                            QueueStatus = false;
                                            QueueErrorCode = 403;//Copy BlankForm failed


                                            logger1.Error("*****Step " + QueueStep + "-" + step1 + ": Error Code:" + QueueErrorCode + " Generating Resident PDF File -Failed:  ***** ");
                                            logger1.Error("*****Step " + QueueStep + "-" + step1 + ": Error Message: Copy BlankForm failed");
                                            logger1.Error("*****Step " + QueueStep + "-" + step1 + ": Error Details: Paper Transaction  : " + page_count);
                                            SendQueueStatus(QueueStatus, QueueErrorCode);
                                            Logger.Error("Patient PDF File Missing " + PrintPDfPath + "\\" + PdfOutFileName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception anywhere in this page, including the folder
                                        // check, stops the remaining copies for this resident; the
                                        // next resident continues.
                                        Logger.Error("Patient PDF Processing Error " + ex.Message);
                                        break;

                                    }

                                    logger1.Info("*****Paper Transaction # Complete****** " + page_count);
                                }
                                logger1.Info("*****Step " + QueueStep + ": Paper Transaction Information****** ");

                            }


                                    // The packing slip runs once per order after all residents,
                                    // using the codes and batch from this order's row.
                                    logger1.Info ("PrintPackingSlip - Print Started" + FormBatchCode);

                                    if (pg.GetPackingSlip(FormStoreCode, FormPaperTypeCode, FormPageCode, spc.MachineCode, FormBatchCode, queue_id.ToString(), PrintPDfPath, PackingSlipPrinterName))
                                    {
                                        // Expected slip file name is
                                        // Paper-<queue_id>-<batch_code>.pdf; for example, id 7 and
                                        // batch B3 give Paper-7-B3.pdf.
                                        string slipfile = PrintPDfPath + "\\Paper-" + queue_id + "-" + FormBatchCode + ".pdf";


                                        // An output tray of "-1" skips printing the slip, and both
                                        // tray strings must parse as integers.
                                        if (PackingSlipOutPutTray != "-1")
                                        {
                                            Logger.Info("PrintPackingSlip Print Started");
                                                SmartPDFLib.PDFPrint prn = new PDFPrint();
                                                bool isUploaded = prn.PrintPDF(slipfile, PackingSlipPrinterName, int.Parse(PackingSlipSourceTray), int.Parse(PackingSlipOutPutTray));




                                                Logger.Info("PrintPackingSlip Print Completed");
                                        }
                                        logger1.Info("PrintPackingSlip - Print Complete" + FormBatchCode);
                                    }
                                    else
                                    {
                                        logger1.Info("PrintPackingSlip - Print Failed" + FormBatchCode);
                                    }

                                //update Queue Log
                                string QueueLogName = @"C:\\logs\Queue-" + queue_id + ".log";
                                // Copies the shared queue.log to a per-order name. If queue.log
                                // does not exist, File.Copy throws and the outer catch ends the
                                // pass before the status update.
                                File.Copy(strLogPath, QueueLogName, true);

                                 // The per-order log path is sent along with the codes and queue
                                 // id for the status update.
                                 pg.UpdatePaperQueueStatus(FormStoreCode, FormPaperTypeCode
                                                                        , FormPageCode, spc.MachineCode,
                                                                        queue_id,
                                                                        QueueLogName);


                                 logger1.Trace("Paper Tranascation Status Updating #  " + page_count + "Complete...");


                        }


                    }
                }
                else
                {

                    Logger.Info("SmartPaperManager Paper Request Queue Count: 0");
                }


            }
            catch (Exception ex)
            {
                Logger.Error("SmartPaperManager Paper Request Queue pull failed  " + ex.Message);
            }

        }
        /// <summary>
        /// Renders one page of a PDF to an image by writing a one-line .bat that calls
        /// ..\PDF2JPEG.Bat and running it through cmd.exe with PDFPath as the working folder, so
        /// the helper is looked up in the parent of PDFPath. The call blocks until cmd.exe exits.
        /// </summary>
        public void generateimage(string PdfFile, int pagenum, string batfile, string jpgname, string PDFPath)
        {
            // A double quote would end the quoted argument, a percent sign starts a variable
            // expansion in a batch line, and a line break starts a new command. Names containing
            // any of these are not written and no image is made.
            char[] unsafeChars = { '"', '%', '\r', '\n' };
            if ((PdfFile != null && PdfFile.IndexOfAny(unsafeChars) >= 0) || (jpgname != null && jpgname.IndexOfAny(unsafeChars) >= 0))
            {
                Logger.Error("Image generation skipped, unsafe characters in file name " + jpgname);
                return;
            }

            // CreateText overwrites any existing batch file with the same name, so repeated pages
            // reuse the name without leftovers.
            System.IO.StreamWriter file = File.CreateText(batfile);
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();

            // Example: jpgname C:\out\a.png, PdfFile C:\out\a.pdf and pagenum 1 write
            // ..\PDF2JPEG.Bat followed by the quoted image name with a trailing space inside the
            // quotes, the quoted PDF name, and then 1 1; the page number appears twice.
            string command = "..\\PDF2JPEG.Bat  \"" + jpgname + " \" \"" + PdfFile + "\" " + pagenum.ToString() + " " + pagenum.ToString();

            file.WriteLine(command);
            file.Close();
            startInfo.FileName = "cmd.exe";
            // The batch path is quoted so that a folder with spaces reaches cmd.exe as one
            // argument.
            startInfo.Arguments = "/c \"" + batfile + "\"";
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = PDFPath;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process p1 = new System.Diagnostics.Process();
            p1.StartInfo = startInfo;
            p1.EnableRaisingEvents = true;
            p1.Start();
            // Polls every 10 ms until cmd.exe exits, so the image exists, if at all, before the
            // caller uploads it.
            while (!p1.HasExited)
            {
                System.Threading.Thread.Sleep(10);
            }
            p1.Dispose();
            if (File.Exists(jpgname))
            {
            }
        }

        /// <summary>
        /// Returns true when path, once made absolute, lies under baseFolder. Relative parts such
        /// as ..\ are resolved by Path.GetFullPath before comparing; for example,
        /// C:\s\FormPDF\..\x.pdf becomes C:\s\x.pdf, which is not under C:\s\FormPDF.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Trailing separators are trimmed and exactly one is added. C:\s\FormPDF and
            // C:\s\FormPDF\ both give the root C:\s\FormPDF\, so a sibling folder such as
            // C:\s\FormPDFx\b does not match.
            string root = Path.GetFullPath(baseFolder.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            // The comparison ignores case, so C:\S\FORMPDF\x.pdf counts as inside C:\s\FormPDF.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fetches the current license row for a facility and template through pg.GetCurrentLicense
        /// and re-downloads its file into PaperLicense\&lt;facility_code&gt;. When the license has
        /// been used before, it also writes a control file. It returns the row, or null when no row
        /// comes back, the download fails, the control file fails or any step throws. It also sets
        /// LicensePath, licensefilename and last_page_address for the caller.
        /// </summary>
        protected DataRow GetLicenseFile(string facility_code, string paper_template_code)
        {

            Logger.Info("Downloaind License Process Started......");


            DataRow returnRow = null;
            try
            {
                // LicensePath is reset to the base folder on each call, because callers leave it
                // pointing at a subfolder.
                LicensePath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\PaperLicense";
                // A facility code that resolves outside PaperLicense throws here, and the outer
                // catch returns null.
                if (!IsInsideFolder(LicensePath, LicensePath + "\\" + facility_code))
                {
                    throw new ArgumentException("Invalid facility code: " + facility_code);
                }
                try
                {
                    if (Directory.Exists(LicensePath + "\\" + facility_code))
                    {

                        // The facility folder is deleted on each call, so the File.Exists check
                        // below normally finds nothing and the file is downloaded again. A failed
                        // delete leaves the old file in place and in use.
                        Directory.Delete(LicensePath + "\\" + facility_code, true);

                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace("LicensePath Deleted Failed" + LicensePath + "\\" + facility_code);
                }


                Logger.Trace("LicensePath" + LicensePath);

                // The result is cast to DataTable, so any other return type throws and the method
                // returns null.
                DataTable t = (DataTable)pg.GetCurrentLicense(facility_code, paper_template_code,spc.MachineCode);
                t.Columns.Add("LicenseStatus");


                // Only the first row is used; an empty table returns null and leaves
                // licensefilename and last_page_address unchanged.
                if (t.Rows.Count > 0)
                {


                    returnRow = t.Rows[0];

                    string fileurl = returnRow["license_file_url"].ToString();

                    // The licence code becomes the file name; for example, ABC gives ABC.oal. A
                    // name resolving outside the facility folder is rejected.
                    licensefilename = returnRow["licence_code"].ToString() + ".oal";
                    if (!IsInsideFolder(LicensePath + "\\" + facility_code, LicensePath + "\\" + facility_code + "\\" + licensefilename))
                    {
                        returnRow = null;
                        throw new ArgumentException("Invalid license file name: " + licensefilename);
                    }


                    // When the table has a last_page_address column it is used; otherwise the val1
                    // column supplies the last used page.
                    string usedpage = "val1";
                    if (t.Columns.Contains("last_page_address"))
                        usedpage = "last_page_address";

                    Logger.Trace(fileurl);


                    // Stored in the field for the caller, which reads it after this method
                    // returns.
                    last_page_address = returnRow[usedpage].ToString();


                    Logger.Trace("Last used License Page :" + returnRow[usedpage].ToString());
                    Logger.Trace("License Facility Code :" + facility_code);


                    // From here on LicensePath names the facility subfolder, and callers rebuild
                    // the same path themselves.
                    LicensePath = LicensePath + "\\" + facility_code;

                    if (!Directory.Exists(LicensePath)) { Directory.CreateDirectory(LicensePath); }

                    bool licenseFileDownloaded = false;

                    // The control file is written next to the license file in the facility folder.
                    string controlfile1 = LicensePath + "\\control.xml";

                    if (!File.Exists(LicensePath + "\\" + licensefilename))
                    {

                        // The download receives the last used page along with the URL, the file
                        // name and the target folder.
                        if (pg.GetDownloadLicenseFile(fileurl, licensefilename, returnRow[usedpage].ToString(), LicensePath))
                        {
                            licenseFileDownloaded = true;
                        }
                        else
                        {
                            Logger.Info(" License File Downloaded Failed......");
                        }
                    }
                    else
                        licenseFileDownloaded = true;



                        // A non-numeric id throws here, and the outer catch returns null.
                        int id = int.Parse(returnRow["id"].ToString());



                        if (last_page_address != "0")
                        {
                            string xx;

                            try
                            {

                                Logger.Trace("Last used License Page in Control File:" + last_page_address);

                                xx = last_page_address.ToString().Split('.')[0] + "." + last_page_address.ToString().Split('.')[1] + ".*.*";

                                Logger.Trace("Last used License Book in Control File:" + xx);

                                if (slib.GenerateControlFile(last_page_address, id, licensefilename, xx, controlfile1))
                                {

                                    Logger.Info("Control File Generated Successfully" + last_page_address);


                                }
                                else
                                {
                                    Logger.Info("Control File Generated Failed" + last_page_address);
                                    Logger.Error("License  File Rejected Manually" + last_page_address);

                                    // A rejected control file drops the row, so callers treat the
                                    // license as unavailable.
                                    returnRow = null;
                                }
                            }
                            catch (Exception ex)
                            {

                                Logger.Info("Control File Generated Failed" + last_page_address);
                                returnRow = null;
                            }

                        }
                        else
                        {
                            Logger.Info("Control File not required for First License" + last_page_address + ".");
                        }

                        // A failed download drops the row even when the control file was written.
                        if (!licenseFileDownloaded)
                            returnRow = null;

                       Logger.Info("Download License Process Complete......");

                }



            }
            catch (Exception ex)
            {
                // Any exception, including the folder checks above, leaves returnRow as it was
                // when the exception occurred: null for the early checks, or the row if it had
                // already been assigned.
                Logger.Error("Downloading License File " + ex.Message);
                Logger.Info("Download License Process Failed......");

            }


            return returnRow;

        }


        protected override void OnStop()
        {
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

    }
}
