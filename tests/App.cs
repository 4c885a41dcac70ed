using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Sdk;

namespace Jellyfish_Connect.Tests
{
    /// <summary>
    /// The program as it runs: Form1 with its message loop on a thread of its own. A message goes in
    /// as a line on standard input, where the WebView2 stand-in reads what the page would post, and
    /// the page's calls come back as lines on standard output. Runs in a working folder of its own
    /// that holds drivers/etc/hosts; explorer.exe and NCPA.cpl are recorded in launched.txt there.
    /// </summary>
    public sealed class App : IDisposable
    {
        public const string service = "{\"hostname\":\"jf-lab\",\"serial\":\"JF0001\"}";
        public static readonly string exeFolder = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
        public static readonly string repository = Path.GetFullPath(Path.Combine(exeFolder, "..", "..", "..", ".."));
        public readonly string workFolder = Path.Combine(Path.GetTempPath(), "jellyfish-connect-tests");
        public Form1 form;

        private readonly Lines input = new Lines();
        private readonly Capture output = new Capture(Console.Out);
        private readonly TextReader originalIn = Console.In;
        private readonly TextWriter originalOut = Console.Out;

        public App()
        {
            if (Directory.Exists(workFolder)) Directory.Delete(workFolder, true);
            Directory.CreateDirectory(Path.Combine(workFolder, "drivers", "etc"));
            Directory.CreateDirectory(Path.Combine(workFolder, "recorded"));
            File.Copy(Path.Combine(exeFolder, "loginScript.ps1"), Path.Combine(workFolder, "loginScript.ps1"));
            hosts = "127.0.0.1\tlocalhost\n";
            foreach (string program in new[] { "explorer.exe", "NCPA.cpl" })
            {
                string recorder = Path.Combine(workFolder, "recorded", program);
                File.WriteAllText(recorder, "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> '" + workFolder + "/launched.txt'\n");
                Process.Start("chmod", "+x '" + recorder + "'").WaitForExit();
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(workFolder, "recorded") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.SetCurrentDirectory(workFolder);

            Console.SetIn(input);
            Console.SetOut(output);
            Thread ui = new Thread(() =>
            {
                form = new Form1();
                Application.Run(form);
            })
            { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            waitFor("window.hideAppLoader('')", 0);
        }

        public string hosts
        {
            get { return File.ReadAllText(Path.Combine(workFolder, "drivers", "etc", "hosts")); }
            set { File.WriteAllText(Path.Combine(workFolder, "drivers", "etc", "hosts"), value); }
        }

        private string launched
        {
            get
            {
                string path = Path.Combine(workFolder, "launched.txt");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public string startOutput
        {
            get { return output.text(0); }
        }

        public int mark
        {
            get { return output.length; }
        }

        /// <summary>
        /// Posts one message as the page would and returns what the program wrote from then on, up
        /// to and including the first line that holds expected.
        /// </summary>
        public string send(string message, string expected)
        {
            int from = output.length;
            post(message);
            return waitFor(expected, from);
        }

        public void post(string message)
        {
            input.add(message);
        }

        /// <summary>
        /// Waits until the program has started the recorded program, and returns (and forgets) all
        /// it started.
        /// </summary>
        public string waitForLaunch(string program)
        {
            for (int tries = 0; tries < 100 && !launched.Contains(program); tries++) Thread.Sleep(100);
            string all = launched;
            forgetLaunches();
            return all;
        }

        public void forgetLaunches()
        {
            File.Delete(Path.Combine(workFolder, "launched.txt"));
        }

        public string waitFor(string expected, int from)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.Elapsed < TimeSpan.FromSeconds(60))
            {
                string text = output.text(from);
                int found = text.IndexOf(expected, StringComparison.Ordinal);
                if (found >= 0)
                {
                    int end = text.IndexOf('\n', found);
                    return end < 0 ? text : text.Substring(0, end + 1);
                }
                Thread.Sleep(100);
            }
            throw new XunitException("No '" + expected + "' in:\n" + output.text(from));
        }

        /// <summary>
        /// The argument of the last call of a window function in the output, parsed: a JSON text in
        /// single quotes or a JSON string literal that holds one.
        /// </summary>
        public static JToken argument(string text, string function)
        {
            string call = text.Split('\n').Last(l => l.StartsWith("window." + function + "("));
            string literal = call.Substring(function.Length + 8, call.Length - function.Length - 9);
            string json = literal.StartsWith("'") ? literal.Substring(1, literal.Length - 2) : JsonConvert.DeserializeObject<string>(literal);
            return JToken.Parse(json);
        }

        public void onUiThread(Action action)
        {
            form.Invoke(action);
        }

        public void Dispose()
        {
            onUiThread(Application.ExitThread);
            Console.SetIn(originalIn);
            Console.SetOut(originalOut);
        }

        private sealed class Lines : TextReader
        {
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public void add(string line)
            {
                lines.Add(line);
            }

            public override string ReadLine()
            {
                return lines.Take();
            }
        }

        /// <summary>
        /// Keeps what is written and passes it on, so the run's own output still shows it.
        /// </summary>
        private sealed class Capture : TextWriter
        {
            private readonly StringBuilder written = new StringBuilder();
            private readonly TextWriter echo;

            public Capture(TextWriter echo)
            {
                this.echo = echo;
            }

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public int length
            {
                get { lock (written) return written.Length; }
            }

            public string text(int from)
            {
                lock (written) return written.ToString(from, written.Length - from);
            }

            public override void Write(char value)
            {
                lock (written) written.Append(value);
                echo.Write(value);
            }

            public override void Write(string value)
            {
                lock (written) written.Append(value);
                echo.Write(value);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                Write(new string(buffer, index, count));
            }
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App>
    {
    }
}
