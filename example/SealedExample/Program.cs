// An example add-in: does its part of one licence job a run, and prints what came back.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Seal.Slogger;
using Seal.STranslator;
using Sealed;

namespace SealedExample
{
    /// <summary>
    /// Each run builds one LicenseChecker, wires its events to the console, runs the one command
    /// named by the first argument and returns 0, or returns 2 with the usage text when there is no
    /// command or it is unknown.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The usage text goes to standard error both for an empty command line and for an unknown
        /// command.
        /// </summary>
        private const string Usage = "usage: SealedExample.exe [--ja] check | entry CODE MAIL NAME | offline-entry TEXT | update CODE MAIL"
            + " | offline-update TEXT | need-update | clear | code CODE MAIL | info [MESSAGE]"
            + " | version APP BRANCH [--periodic] | version-settings APP BRANCH";

        /// <summary>
        /// Passed to the LicenseChecker as the add-in's own version.
        /// </summary>
        private static readonly Version ExampleVersion = new Version(1, 0, 0, 0);

        public static int Main(string[] args)
        {
            // The two flags are read and then removed wherever they stand, so the command is
            // always args[0]; for example "--ja entry C M N" becomes "entry C M N" with ja set.
            bool ja = args.Contains("--ja"), periodic = args.Contains("--periodic");
            args = args.Where(a => a != "--ja" && a != "--periodic").ToArray();
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // GetFullPath fixes the log path against the working directory at start-up, so the log
            // is written wherever the example was run; the two sizes work out to 262144 and 524288
            // bytes.
            var logger = new SscLogger(new SscKeepLastLimitLogFileAdapter(Path.GetFullPath("SealedExample.log"), 256 * 1024, 512 * 1024));
            var checker = new LicenseChecker("ExampleMaker", "EXAMPLE-OEM-KEY", "SealedExample", "EXAMPLE-PRODUCT-KEY", ExampleVersion, logger);
            if (ja)
            {
                // A translator is set only with --ja; without it the notices stay in English, as
                // the licence tests expect.
                checker.setTranslator(new XmlTranslator());
            }
            // Subscribed before any command runs, so every notice a job posts is echoed, including
            // ones raised while the job is still running.
            checker.InformationChanged += (s, e) => Console.WriteLine("InformationChanged: " + e.Message);

            // ElementAtOrDefault gives null for absent arguments, so a short command line reaches
            // the checker with nulls instead of failing here; for example "entry CODE" passes null
            // for MAIL and NAME.
            string arg1 = args.ElementAtOrDefault(1), arg2 = args.ElementAtOrDefault(2), arg3 = args.ElementAtOrDefault(3);
            switch (args[0])
            {
                case "check":
                    check(checker);
                    break;
                case "entry":
                    // An event cannot be passed as a value, so the lambda adds the handler that
                    // waitFinished builds; the trailing null is passed to EntryActivationCode as
                    // it stands.
                    waitFinished(checker, h => checker.EntryFinished += h, () => checker.EntryActivationCode(arg1, arg2, arg3, null));
                    break;
                case "offline-entry":
                    waitFinished(checker, h => checker.EntryFinished += h, () => checker.OfflineEntryActivationCode(arg1));
                    break;
                case "update":
                    // An add-in has read its stored licence at start-up; the update sends its id.
                    Console.WriteLine("Read: " + checker.getSealed().Read());
                    // Entry jobs report on EntryFinished and update jobs on UpdateFinished, so
                    // each command names the event it waits for.
                    waitFinished(checker, h => checker.UpdateFinished += h, () => checker.UpdateActivationCode(arg1, arg2));
                    break;
                case "offline-update":
                    waitFinished(checker, h => checker.UpdateFinished += h, () => checker.OfflineUpdateActivationCode(arg1));
                    break;
                case "need-update":
                    needUpdate(checker);
                    break;
                case "clear":
                    // Prints the bool that ClearLocalLicense returns; the licence tests show it
                    // deletes the stored licence file and leaves the condition at ELC_NOENTRY.
                    Console.WriteLine("ClearLocalLicense: " + checker.ClearLocalLicense());
                    break;
                case "code":
                    Console.WriteLine("CheckActivationCodeString: " + checker.CheckActivationCodeString(arg1, arg2));
                    // Shows the code regrouped: hyphens are dropped and the text is cut into
                    // groups of four, so AB-CDE-FGHIJ prints ABCD-EFGH-IJ, and a code of only
                    // hyphens prints nothing after the label.
                    Console.WriteLine("Code: " + new SsActivationCodeBuilder(arg1));
                    break;
                case "info":
                    // A message is posted only when one is given; the peek then shows the last
                    // posted one, which a later run still sees.
                    if (arg1 != null) checker.postInformation(arg1);
                    Console.WriteLine("Information: " + checker.peekInformation());
                    break;
                case "version":
                    EVersionCheckResult result;
                    // CheckVersion returns a bool and gives the detailed result through out; with
                    // --periodic and the periodic check turned off, the tests show true with
                    // DISABLED and no request sent.
                    Console.WriteLine("CheckVersion: " + checker.CheckVersion(arg1, int.Parse(arg2), periodic, out result));
                    Console.WriteLine("Result: " + result);
                    break;
                case "version-settings":
                    checker.VersionCheckSettings(arg1, int.Parse(arg2));
                    // A new AddinVersionChecker over the same Sealed object reads back the flag
                    // the settings dialog stored, which is how the value chosen in the dialog
                    // shows up here.
                    Console.WriteLine("PeriodicFlag: " + new AddinVersionChecker(checker.getSealed(), arg1, int.Parse(arg2)).PeriodicFlag);
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            return 0;
        }

        /// <summary>
        /// Both events are raised during Check, so they must be subscribed first; on a fresh
        /// product each reports ELC_NOENTRY.
        /// </summary>
        private static void check(LicenseChecker checker)
        {
            checker.Initialized += (s, e) => Console.WriteLine("Initialized: " + e.Condition);
            checker.ConditionChanged += (s, e) => Console.WriteLine("ConditionChanged: " + e.Condition);
            LicenseInfo info = null;
            // Check fills info through ref, and the lines below read what it returned; on a fresh
            // product it returns true with Enabled false.
            Console.WriteLine("Check: " + checker.Check(ref info));
            Console.WriteLine("Enabled: " + info.Enabled);
            Console.WriteLine("Condition: " + info.Condition);
            Console.WriteLine("Grade: " + Sealed.Sealed.GradeName(info.Type));
            Console.WriteLine("Period: " + info.Period);
            Console.WriteLine("LimitDate: " + info.LimitDate.ToString("yyyy-MM-dd"));
            Console.WriteLine("RestDays: " + checker.getSealed().RestDays);
        }

        /// <summary>
        /// Waits the way waitFinished does, but for CheckNeedUpdateFinished, whose arguments carry
        /// NeedUpdate instead of a condition.
        /// </summary>
        private static void needUpdate(LicenseChecker checker)
        {
            // As at start-up, the stored licence is read first: only an enabled one is asked about.
            Console.WriteLine("Read: " + checker.getSealed().Read());
            CheckNeedUpdateEventArgs result = null;
            // The handler only records the arguments; printing waits until the loop below sees
            // them, whichever thread raised the event.
            checker.CheckNeedUpdateFinished += (s, e) => result = e;
            checker.CheckNeedUpdate();
            if (wait(() => result != null))
            {
                Console.WriteLine("Message: " + result.Message);
                Console.WriteLine("NeedUpdate: " + result.NeedUpdate);
            }
            // Printed whether or not the event arrived in time.
            Console.WriteLine("Information: " + checker.peekInformation());
        }

        /// <summary>
        /// Subscribes, runs the job and waits for its Finished event, which may come before the
        /// call returns or later from another thread.
        /// </summary>
        private static void waitFinished(LicenseChecker checker, Action<Sealed.Sealed.SealedEventHandler> subscribe, Action job)
        {
            // Null means the Finished event has not been seen yet; the handler sets it and the
            // wait loop polls it.
            SealedEventArgs result = null;
            // Subscribing must come first: an event raised inside job() before any handler was
            // attached would reach nobody, and the wait would run to its 30-second limit.
            subscribe((s, e) => result = e);
            job();
            // On a time-out, wait has already printed "Timed out", so the message and condition
            // are skipped, but the stored information is still shown.
            if (wait(() => result != null))
            {
                Console.WriteLine("Message: " + result.Message);
                Console.WriteLine("Condition: " + result.Condition);
            }
            Console.WriteLine("Information: " + checker.peekInformation());
        }

        /// <summary>
        /// Pumps messages until done, for at most 30 seconds.
        /// </summary>
        private static bool wait(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is tested before any pumping, so an event already raised during the
            // job ends the wait at once.
            while (!done())
            {
                // Bounds the loop: at 10 ms or more a round, it gives up after at most about 3000
                // rounds and returns false.
                if (watch.Elapsed.TotalSeconds > 30)
                {
                    Console.WriteLine("Timed out");
                    return false;
                }
                // Processes the Windows messages queued for this thread, so a Finished event
                // delivered through the message loop can be raised while this thread waits.
                Application.DoEvents();
                // Keeps the poll from spinning a core between message checks.
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
