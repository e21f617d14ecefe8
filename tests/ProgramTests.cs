/*
 * The constructor resets CUPS before each test. The tests then add printers with
 * add_stand_in_printer, start the program with run_program, and answer its dialogs with press,
 * which sends X keystrokes by window title. They check the program's standard output, its result
 * file and lpstat. The shell helper quotes a command for bash -c, and wait_until polls a condition
 * every 200 ms for up to 30 seconds.
 */
namespace InstallPrinter.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Xunit;

    //
    // Each test runs the real program through stubs/windows as a separate process, with the CUPS
    // printers set beforehand, and reads the result file and CUPS afterwards. The tests share
    // CUPS, so they all sit in this one class and run one at a time.
    //
    public class ProgramTests
    {
        /// <summary>
        /// This name is written to the wizard as the driver to use, and it is the
        /// printer-make-and-model expected on the printer the program adds.
        /// </summary>
        private const string stand_in_driver = "Stand-in PS";

        private readonly string _target_printer;

        private readonly string _output_file;

        public ProgramTests()
        {
            // xUnit builds a new instance for each test, so each test gets an empty folder of its
            // own. Both variables are set before new Program() and are inherited by every process
            // run_program starts.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Environment.SetEnvironmentVariable("SystemRoot", Path.GetTempPath());
            var program = new Program();
            // The target printer name is read by reflection because the field is private;
            // _output_file can be read directly.
            _target_printer = (string)typeof(Program).GetField("_target_printer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
            _output_file = program._output_file;

            // This starts cupsd only if lpstat -r reports it not running, since an earlier test
            // may have stopped it. It then turns each "device for NAME: URI" line into NAME and
            // deletes that printer; xargs -r runs nothing when there are no printers.
            shell("lpstat -r | grep -q 'not running' && cupsd; lpstat -v | sed -n 's/^device for \\([^:]*\\):.*/\\1/p' | xargs -r -n 1 lpadmin -x");
        }

        [Theory]
        [InlineData("Return", "True", "scheduler is running")]
        [InlineData("Escape", "False", "scheduler is not running")]
        public void spooler_box_starts_cupsd_or_gives_up(string key, string setup, string scheduler)
        {
            add_stand_in_printer(_target_printer);
            // The loop waits until cupsd has removed its pid file, so the scheduler has fully
            // stopped before the program checks it.
            shell("kill $(cat /run/cups/cupsd.pid); while [ -e /run/cups/cupsd.pid ]; do sleep 0.1; done");

            // Return takes the dialog's default choice and Escape cancels it. By the data, Return
            // ends with the scheduler running and the setup True, and Escape with it stopped and
            // False.
            run_program(program => press("Print Spooler Warning", key));

            Assert.Contains("Printer Setup=" + setup, File.ReadAllText(_output_file));
            Assert.Equal(scheduler, shell("lpstat -r").Trim());
        }

        [Fact]
        public void existing_printer_on_ps_driver_is_recorded_and_nothing_added()
        {
            add_stand_in_printer(_target_printer);

            var output = run_program(null);

            Assert.Contains("PRINTER EXISTS", output);
            Assert.Contains("DRIVER FOUND", output);
            Assert.DoesNotContain("ADDING PRINTER", output);
            Assert.Contains("Printer Setup=True", File.ReadAllText(_output_file));
            // Exactly one line from lpstat -v means no second printer was created.
            Assert.Single(shell("lpstat -v").Trim().Split('\n'));
        }

        /// <summary>
        /// Case 1 has no file, so the section is appended after a leading newline. Case 2 inserts
        /// the key after the header with a "\n" line ending. Case 3 switches False to True in place
        /// and keeps "\r\n".
        /// </summary>
        [Theory]
        [InlineData(null, "\n[Pdf Settings]\nPdf Generate Option=Intelligent\nPrinter Setup=True\nPs-to-Pdf Exe=\n")]
        [InlineData("[Other]\r\nA=1\r\n[Pdf Settings]\r\nB=2\r\n", "[Other]\r\nA=1\r\n[Pdf Settings]\r\nPrinter Setup=True\nB=2\r\n")]
        [InlineData("[Pdf Settings]\r\nPrinter Setup=False\r\nB=2\r\n", "[Pdf Settings]\r\nPrinter Setup=True\r\nB=2\r\n")]
        public void result_is_appended_inserted_or_switched(string existing, string expected)
        {
            add_stand_in_printer(_target_printer);
            Directory.CreateDirectory(Path.GetDirectoryName(_output_file));
            if (existing != null)
            {
                File.WriteAllText(_output_file, existing);
            }

            run_program(null);

            Assert.Equal(expected, File.ReadAllText(_output_file));
        }

        //
        // A German Windows keeps the printer admin scripts under its own language folder, and an
        // lpadmin that takes longer than Main's 3 second sleep stands for a slow add.
        //
        [Theory]
        [InlineData("en_US.UTF-8", 0)]
        [InlineData("de_DE.UTF-8", 0)]
        [InlineData("en_US.UTF-8", 4)]
        public void missing_printer_is_added_on_the_ps_driver(string language, int lpadmin_seconds)
        {
            // Only another printer exists, so the target is missing but a PostScript driver is
            // present.
            add_stand_in_printer("OtherPostScriptPrinter");
            var slow_lpadmin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The wrapper sleeps for the given seconds and then execs the real /usr/sbin/lpadmin.
            // Its folder goes first on PATH, so the program's lpadmin call runs it. With 4 seconds
            // it outlasts the 3 second sleep.
            shell("mkdir " + slow_lpadmin + " && printf '#!/bin/sh\\nsleep " + lpadmin_seconds + "\\nexec /usr/sbin/lpadmin \"$@\"\\n' > " + slow_lpadmin + "/lpadmin && chmod +x " + slow_lpadmin + "/lpadmin");

            var output = run_program(null, "LANG=" + language + " PATH=" + slow_lpadmin + ":" + Environment.GetEnvironmentVariable("PATH"));

            Assert.Contains("ADDING PRINTER", output);
            Assert.Equal("device for " + _target_printer + ": parallel:/dev/lp0", shell("lpstat -v " + _target_printer).Trim());
            Assert.Contains("printer-make-and-model='" + stand_in_driver + "'", shell("lpoptions -p " + _target_printer));
            Assert.Contains("Printer Setup=True", File.ReadAllText(_output_file));
        }

        [Theory]
        [InlineData(true, "True")]
        [InlineData(false, "False")]
        public void warning_form_runs_the_add_printer_wizard(bool use_wizard, string setup)
        {
            // With no printers at all, the warning form appears. Return starts the wizard and gets
            // the printer name and driver on standard input. Escape then closes the form on either
            // path.
            run_program(program =>
            {
                if (use_wizard)
                {
                    press("Printer Setup Warning", "Return");
                    program.StandardInput.WriteLine(_target_printer);
                    program.StandardInput.WriteLine(stand_in_driver);
                    wait_until(() => shell("lpstat -v").Contains(_target_printer));
                }

                press("Printer Setup Warning", "Escape");
            });

            Assert.Equal(use_wizard, shell("lpstat -v").Contains(_target_printer));
            Assert.Contains("Printer Setup=" + setup, File.ReadAllText(_output_file));
        }

        private static void add_stand_in_printer(string name)
        {
            shell("lpadmin -p " + name + " -E -v parallel:/dev/lp1 -m lsb/usr/installprinter/standin-ps.ppd");
        }

        //
        // Runs the program as its start command does, lets answer work its windows, and returns
        // what it printed.
        //
        private static string run_program(Action<Process> answer, string environment = "")
        {
            var windows = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "windows");
            // env applies the LANG and PATH settings, then runs stubs/windows with mono and the
            // test assembly's path as its arguments.
            var program = start("env", environment + " " + windows + " mono \"" + typeof(Program).Assembly.Location + "\"");
            // Standard output is read asynchronously before the dialogs are answered, so a full
            // pipe cannot stall the program while the test waits for its windows.
            var output = program.StandardOutput.ReadToEndAsync();
            answer?.Invoke(program);
            Assert.True(program.WaitForExit(60000), "the program did not finish");
            return output.Result;
        }

        private static string shell(string command)
        {
            // The command goes to bash as one double-quoted argument, so backslashes are doubled
            // and quotes escaped first; for example, a"b becomes "a\"b".
            var process = start("bash", "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            // Output is read before WaitForExit, so a child that fills the pipe cannot block both
            // processes.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static Process start(string file_name, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file_name, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        private static void press(string window_name, string key)
        {
            var window = "";
            // This polls until a visible window with that title exists, and keeps the id that
            // xdotool prints.
            wait_until(() => (window = shell("xdotool search --onlyvisible --name '" + window_name + "'").Trim()) != "");
            // With --sync, xdotool waits until the window has focus before it sends the key.
            shell("xdotool windowfocus --sync " + window + " key " + key);
        }

        private static void wait_until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The assertion fails the test once 30 seconds pass without the condition holding.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(200);
            }
        }
    }
}
