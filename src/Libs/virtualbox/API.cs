/*
 * Runs an external program with quoted arguments, passes each line it writes to stdout or stderr
 * to a callback, and returns its exit code. When no callback is given, Run collects the lines in
 * the shared listouttext list through OutputText, and each line raises PropertyChanged. Run polls
 * the process until it exits, a time limit is reached, or the static Terminal flag asks for a
 * kill. It then waits for both streams to end before it reads the exit code.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;

namespace SbxWizard.Libs.virtualbox
{
    public class API : INotifyPropertyChanged
    {
        static ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Run returns this in place of the process's exit code when it kills the process for
        /// running too long.
        /// </summary>
        protected const int CMD_TIMEOUT = -3;

        #region variable

        public event PropertyChangedEventHandler PropertyChanged;

        List<string> listouttext = new List<string>();

        public void CleanOutPutText()
        {
            // The list is replaced, not cleared, so a list fetched earlier from OutTextCollection
            // keeps its old lines.
            listouttext = new List<string>();
        }

        /// <summary>
        /// Static, so setting it true makes the Run that is polling, on any instance, kill its
        /// process; Run sets it back to false when it acts on it.
        /// </summary>
        public static bool Terminal { get; set; }

        public string OutputText
        {
            get { return string.Join(Environment.NewLine, listouttext); }
            set
            {
                // Null and empty lines are dropped, so they never reach the list or the event.
                if (!String.IsNullOrEmpty(value))
                {
                    listouttext.Add(value);
                    // The event's property name is the new line plus a newline, not the name of
                    // this property.
                    OnOutputTextChanged(value + Environment.NewLine);
                }
            }
        }

        public List<string> OutTextCollection
        {
            get { return listouttext; }
        }

        #endregion variable

        protected void OnOutputTextChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Backslashes are doubled only before a quote or the closing quote, and the quote itself
        /// is escaped; for example a\"b becomes "a\\\"b" and dir\ becomes "dir\\".
        /// </summary>
        static string QuoteArgument(string arg)
        {
            if (arg == null)
                arg = string.Empty;
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in arg)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public int Run(Action<string> output, string exe, int timespan, params string[] args)
        {
            if (string.IsNullOrEmpty(exe))
                throw new FileNotFoundException();

            // Without a callback, lines gather in OutputText, cleared first. stdout and stderr
            // arrive on separate threads, so each line is added under a lock.
            if (output == null)
            {
                CleanOutPutText();
                output = x => { lock (listouttext) { OutputText = x; } };
            }

            int exitCode = 0;
            ProcessStartInfo pInfo = new System.Diagnostics.ProcessStartInfo();
            pInfo.UseShellExecute = false;
            pInfo.RedirectStandardError = true;
            pInfo.RedirectStandardOutput = true;
            pInfo.RedirectStandardInput = true;
            pInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pInfo.CreateNoWindow = true;
            pInfo.ErrorDialog = false;
            pInfo.WorkingDirectory = Environment.CurrentDirectory;
            pInfo.FileName = exe;
            // Every argument is quoted, so an empty argument still reaches the program as "".
            pInfo.Arguments = string.Join(" ", args.Select(e => QuoteArgument(e)));
            _log.Info(string.Format("Execute cmd {0} {1},\n", exe, pInfo.Arguments));
            using (var proc = System.Diagnostics.Process.Start(pInfo))
            using (var mreOut = new ManualResetEvent(false))
            using (var mreErr = new ManualResetEvent(false))
            {
                proc.OutputDataReceived += (o, e) =>
                {
                    if (e.Data == null)
                        mreOut.Set();
                    else
                        output(e.Data);
                };
                proc.BeginOutputReadLine();
                proc.ErrorDataReceived += (o, e) =>
                {
                    if (e.Data == null)
                        mreErr.Set();
                    else
                        output(e.Data);
                };
                proc.BeginErrorReadLine();

                // The first wait lets a short command finish before the 100 ms polling starts.
                proc.WaitForExit(500);
                int count = 0;
                while (!proc.HasExited)
                {
                    // Each pass sleeps 100 ms, so timespan is about minutes; timespan 2 allows
                    // 1201 passes, about 120 s, and timespan 0 kills after about 0.6 s.
                    if (count > 600 * timespan)
                    {
                        proc.Kill();
                        _log.Error(string.Format("Timeout to execute cmd {0} {1},\n", exe, pInfo.Arguments));
                        exitCode = CMD_TIMEOUT;
                        break;
                    }
                    if (Terminal == true)
                    {
                        Terminal = false;
                        proc.Kill();
                        // exitCode stays 0 here, so the killed process's own exit code is returned
                        // below.
                        break;
                    }
                    Thread.Sleep(100);
                    count++;
                }

                // A null Data event marks the end of each stream, so these waits keep output lines
                // from arriving after the log and the return.
                mreOut.WaitOne();
                mreErr.WaitOne();
                // A timeout keeps CMD_TIMEOUT; in every other case the process's exit code is
                // used.
                if (exitCode == 0)
                    exitCode = proc.ExitCode;

                proc.Close();
                proc.Dispose();
                if (exitCode != 0)
                {
                    _log.Error(string.Format("Fails to execute {0} {1}, output: {2}", exe, pInfo.Arguments, OutputText));
                }
                else
                    _log.Debug(string.Format("output: {0}", OutputText));

                return exitCode;
            }
        }
    }
}
