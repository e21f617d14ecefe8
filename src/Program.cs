namespace InstallPrinter
{
    using System;
    using System.Diagnostics;
    using System.Drawing.Printing;
    using System.IO;
    using System.Management;
    using System.ServiceProcess;
    using System.Text;
    using System.Windows.Forms;

    public class Program
    {
        private bool _debug = true;

        private string _ps = " PS";

        private string _target_printer = "OrCADEDMPS";

        private string _target_driver = "";

        private string _target_port = "lpt1:";

        private string _vb_file_directory = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "Printing_Admin_Scripts", System.Globalization.CultureInfo.InstalledUICulture.Name);

        private string _vb_file_name = "prnmngr.vbs";

      
        /// <summary>
        /// Resolves to %LOCALAPPDATA%\EDM\edm.ini, so the result is recorded per user.
        /// </summary>
        public string _output_file = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "EDM", "edm.ini");


        public static void Main(string[] args)
        {
            var setup = false;

            var myProg = new Program();

            //
            // Check the print spooler service status. Resolve any issues first.
            //
            if (verify_spooler_status())
            {
                //
                // Check if printer is installed
                //
                var printer = myProg.check_printers();
                var driver = myProg.check_drivers();

                if (!printer)
                {
                    //
                    // Check for driver
                    //
                    if (driver)
                    {
                        //
                        // Add the printer
                        //
                        myProg.add_printer();

                        //
                        // Wait for the printer to be added to the system
                        //
                        System.Threading.Thread.Sleep(3000);
                    }
                    else
                    {
                        //
                        // Warn that it isn't going to work.
                        //
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        // The warning form gets this instance so it can call the
                        // public add_printer_wizard. Application.Run blocks until the form closes,
                        // and only then does Main check again.
                        Application.Run(new PrinterWizardWarningForm(myProg));
                    }
                }


                // Both checks run again so the stored result reflects the real state after the add
                // or the warning form. add_printer waits for cscript to finish before the 3 second
                // sleep above.
                printer = myProg.check_printers();
                driver = myProg.check_drivers();

                if (printer && driver)
                {
                    //
                    // set result to true
                    //
                    setup = true;
                }
                else
                {
                    setup = false;
                }
            }

            // The result is always written, so a spooler that could not be brought up is recorded
            // as "Printer Setup=False".
            myProg.write_results(setup);
        }

        private bool check_printers()
        {
            if (_debug)
            {
                Console.WriteLine("PRINTERS");
            }

            var found_printer = false;

            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (_debug)
                {
                    Console.WriteLine(printer);
                }

                // ReSharper disable once PossibleNullReferenceException
                if (string.Equals(printer, _target_printer, StringComparison.CurrentCultureIgnoreCase))
                {
                    found_printer = true;
                }
            }

            if (found_printer)
            {
                Console.WriteLine(" ");
                Console.WriteLine("PRINTER EXISTS");
                Console.WriteLine(" ");
            }
            else
            {
                Console.WriteLine(" ");
                Console.WriteLine("PRINTER NOT FOUND");
                Console.WriteLine(" ");
            }

            return found_printer;
        }

        private bool check_drivers()
        {
            if (_debug)
            {
                Console.WriteLine("DRIVERS");
            }

            // Driver names are read from installed printers (Win32_Printer), not from a driver
            // list. A PostScript driver counts only when some existing printer already uses it.
            ObjectQuery get_driver_list_query = new SelectQuery("SELECT * FROM win32_Printer");
            ManagementObjectSearcher search_collection = new ManagementObjectSearcher(get_driver_list_query);
            ManagementObjectCollection printer_collection = search_collection.Get();

            var found_driver = false;

            foreach (var printer in printer_collection)
            {
                // A printer whose DriverName is null throws on ToString. The empty catch skips
                // that printer and lets the scan go on.
                try
                {
                    var driver = printer.GetPropertyValue("DriverName").ToString();

                    if (_debug)
                    {
                        Console.WriteLine(driver);
                    }

                    // ReSharper disable once PossibleNullReferenceException
                    if (driver.Contains(_ps))
                    {
                        found_driver = true;
                        // This holds the last matching driver name in WMI order, and add_printer
                        // passes it to -m. It is only set when a match is found, so add_printer is
                        // only called after check_drivers returns true.
                        _target_driver = driver;
                    }
                }
                catch
                {
                }
            }

            printer_collection.Dispose();
            search_collection.Dispose();

            if (found_driver)
            {
                Console.WriteLine(" ");
                Console.WriteLine("DRIVER FOUND");
                Console.WriteLine(" ");
            }
            else
            {
                Console.WriteLine(" ");
                Console.WriteLine("DRIVER NOT FOUND");
                Console.WriteLine(" ");
            }

            return found_driver;
        }

        private void add_printer()
        {
            //
            // Note that Vista and 7 need to an be elevated to admin to give us priv to add printers.
            //
            Console.WriteLine("ADDING PRINTER");
            // This builds prnmngr.vbs arguments: -a adds a printer, -p gives its name, -m the
            // driver and -r the port. Each value is quoted, so names with spaces pass through as
            // single arguments.
            var command = " -a -p \"" + _target_printer + "\" -m \"" + _target_driver + "\" -r \"" + _target_port + "\"";

            var core_driver_process = new Process
            {
                StartInfo =
                {
                    FileName = "cscript",
                    WorkingDirectory = _vb_file_directory,
                    Arguments = _vb_file_name + command,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    
                }
            };
            

            // The process is awaited, but its exit code is never read. Main's later
            // check_printers call is the only test of whether this worked.
            core_driver_process.Start();
            core_driver_process.WaitForExit();
        }

        public void add_printer_wizard()
        {
            // # Open up Printer Management Add Panel if we need to
            Console.WriteLine("LAUNCH ADD PRINTER WIZARD");


            var core_driver_process = new Process();

            // Note: printui.dll = Management Console package,
            // Runs the System Printer Management Console Console
            var core_driver_argument = @"printui.dll,PrintUIEntry /il";
            Console.WriteLine(@"rundll32.exe" + core_driver_argument);

            // Run core driver and wait
            core_driver_process.StartInfo = new ProcessStartInfo("rundll32.exe");
            core_driver_process.StartInfo.Arguments = core_driver_argument;
            
            
            core_driver_process.Start();

            // This busy-waits on HasExited and keeps one CPU core busy until the printui window is
            // closed.
            do
            {
            }
            while (!core_driver_process.HasExited);
        }

        private void write_results(bool setup)
        {
            //
            // Read the edm.ini file to determine if a setting exists for this printer setup result
            //
            if (!File.Exists(_output_file))
            {
                // Creating an empty file first lets the read passes below run unchanged. An empty
                // file falls through to the branch that appends a full [Pdf Settings] section. The
                // EDM directory itself must already exist.
                File.Create(_output_file).Close();
            }


            var stream_reader = File.OpenText(_output_file);

            //
            // Continue to read until you reach end of file
            //
            var str_line = "";

            var l_str_new_setting = "Printer Setup=" + setup.ToString();

            var sbl = new StringBuilder();
            var l_b_setting_exists = false;
            var old_setup = !setup;
            // old_setup is simply the opposite of setup. An existing "Printer Setup=False" line is
            // rewritten to "=True" by swapping that text, and the reverse when setup is false.
            while ((str_line = stream_reader.ReadLine()) != null)
            {
                if (str_line.Contains("Printer Setup"))
                {
                    // A line that already holds the current value is copied unchanged. A line
                    // holding neither "True" nor "False" is also kept unchanged by the Replace
                    // below, yet it still counts as an existing setting.
                    if (!str_line.Contains(setup.ToString()))
                    {
                        var str_new_setting_value = str_line.Replace(old_setup.ToString(), setup.ToString());
                        sbl.Append(str_new_setting_value + "\r\n");
                    }
                    else
                    {
                        // Append the current line
                        sbl.Append(str_line + "\r\n");
                    }

                    l_b_setting_exists = true;
                }
                else
                {
                    //
                    // Append the current line
                    //
                    sbl.Append(str_line + "\r\n");
                }
            }

            stream_reader.Close();

            //
            // If it doesn't exist write the setting at the end of the file
            //
            var str_pdf_settings = "[Pdf Settings]";
            var str_pdf_settings_exists = true;
            // This second pass rebuilds the buffer from scratch and discards the first pass. That
            // is harmless only because the first pass found no setting line and so changed
            // nothing.
            if (!l_b_setting_exists)
            {
                //
                // First check if pdf settings exist
                //
                str_pdf_settings_exists = false;
                stream_reader = File.OpenText(_output_file);

                sbl = new StringBuilder();
                while ((str_line = stream_reader.ReadLine()) != null)
                {
                    // The new setting goes right after every line containing "[Pdf Settings]". If
                    // that header appears twice, the setting is written twice.
                    if (str_line.Contains(str_pdf_settings))
                    {
                        str_pdf_settings_exists = true;
                        //
                        // Append the current line
                        //
                        sbl.Append(str_line + "\r\n");

                        //
                        // Insert new settings first so we don't need to keep track of carriage returns.
                        //
                        sbl.Append(l_str_new_setting + "\n");
                    }
                    else
                    {
                        //
                        // Append the current line
                        //
                        sbl.Append(str_line + "\r\n");
                    }
                }

                stream_reader.Close();
            }

            //
            // If it doesn't exist write the setting at the end of the file
            //
            if (!str_pdf_settings_exists)
            {
                //
                // Starting almost fresh so open an empty file
                //
                stream_reader = File.OpenText(_output_file);

                sbl = new StringBuilder();
                while ((str_line = stream_reader.ReadLine()) != null)
                {
                    //
                    // Just append the lines out
                    // Append the current line
                    //
                    sbl.Append(str_line + "\r\n");
                }

                //
                // Insert new settings first so we don't need to keep track of carriage returns.
                //
                sbl.Append("\n");

                //
                // pdf settings are required
                //
                sbl.Append(str_pdf_settings + "\n");

                sbl.Append("Pdf Generate Option=Intelligent\n");
                sbl.Append(l_str_new_setting + "\n");
                sbl.Append("Ps-to-Pdf Exe=" + "\n");

                stream_reader.Close();
            }

            //
            // Write it all to disk.  Doing a Full write here since we don't know how big it will be and
            // we are only doing one write anyway
            //
            File.WriteAllText(_output_file, sbl.ToString());
        }

        private static bool verify_spooler_status()
        {
            //
            // Attempt to start spooler service if not running
            // If we can't start it tell the user it won't work to print.
            //
            var service_controller = new ServiceController("spooler");

            switch (service_controller.Status)
            {
                case ServiceControllerStatus.Running:
                    return true;
                case ServiceControllerStatus.Stopped:

                    var mess = "Printer Spooler service is stopped would you like EDM to start the print spooler?";

                    if (MessageBox.Show(mess, "Print Spooler Warning", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        return start_spooler_service(service_controller);
                    }

                    return false;
                case ServiceControllerStatus.Paused:

                    mess = "Printer Spooler service is paused would you like EDM to restart the print spooler?";

                    if (MessageBox.Show(mess, "Print Spooler Warning", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        // Paused and pending states are handled by a full stop then start. A
                        // failed stop skips the start, and both helpers already show their own
                        // error box.
                        return stop_spooler_service(service_controller) && start_spooler_service(service_controller);
                    }

                    return false;
                case ServiceControllerStatus.StopPending:

                    mess = "Printer Spooler service is trying to stop would you like EDM to restart the print spooler?";

                    if (MessageBox.Show(mess, "Print Spooler Warning", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        return stop_spooler_service(service_controller) && start_spooler_service(service_controller);
                    }

                    return false;
                case ServiceControllerStatus.StartPending:

                    mess = "Printer Spooler service is trying to start would you like EDM to restart the print spooler?";

                    if (MessageBox.Show(mess, "Print Spooler Warning", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        return stop_spooler_service(service_controller) && start_spooler_service(service_controller);
                    }

                    return false;
                // Any other state leaves the spooler untouched and reports failure, so the setup
                // is recorded as False.
                default:
                    return false;
            }
        }

        private static bool start_spooler_service(ServiceController service_controller)
        {
            var timeout_milliseconds = 5000;

            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeout_milliseconds);
                service_controller.Start();
                // WaitForStatus throws System.ServiceProcess.TimeoutException after 5 s. The catch
                // then checks the status again, so a start that finished just after the timeout
                // still counts as success.
                service_controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch
            {
                if (service_controller.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                MessageBox.Show("Unable to start Print Spooler service", "Print Spooler Warning", MessageBoxButtons.OK);
                return false;
            }
        }

        private static bool stop_spooler_service(ServiceController service_controller)
        {
            var timeout_milliseconds = 5000;

            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeout_milliseconds);
                service_controller.Stop();
                // Like start_spooler_service, this counts a late stop as success by checking the
                // status again after a timeout or an error.
                service_controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }

            catch
            {
                if (service_controller.Status == ServiceControllerStatus.Stopped)
                {
                    return true;
                }

                MessageBox.Show("Unable to stop Print Spooler service", "Print Spooler Warning", MessageBoxButtons.OK);
                return false;
            }
        }
    }
}
