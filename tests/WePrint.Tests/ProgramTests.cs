using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WePrint.Tests
{
    // A temporary config folder for this process and the exe it starts, and a web server on 127.0.0.1
    // that notes each path asked for and answers every request with a red picture.
    public class Local : IDisposable
    {
        /// <summary>
        /// A random name under the temp path keeps each run's config apart; it becomes
        /// XDG_DATA_HOME, which the started exe inherits.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        internal readonly List<string> Requests = new List<string>();
        internal readonly string Url;
        readonly HttpListener Listener = new HttpListener();
        readonly MemoryStream Picture = new MemoryStream();

        public Local()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            // Binding port 0 lets the OS pick a free loopback port; the probe is stopped so that
            // HttpListener can take that port for Url.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // A 200x200 all-red PNG kept in memory and sent for every request, so any pixel
            // sampled inside it reads red.
            using (Bitmap bitmap = new Bitmap(200, 200))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Red);
                }
                bitmap.Save(Picture, ImageFormat.Png);
            }
            Listener.Prefixes.Add(Url);
            Listener.Start();
            // A background thread, so the endless Serve loop does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // The config file is beside the folder, not in it: the code adds "\\weprint.conf" to the folder's path.
        public void Dispose()
        {
            Directory.Delete(Folder, true);
            File.Delete(Folder + "\\" + "weprint.conf");
        }

        /// <summary>
        /// Handles requests one at a time; each path is recorded after its response closes, under
        /// the lock Asked also takes, since tests read the list from another thread.
        /// </summary>
        void Serve()
        {
            while (true)
            {
                HttpListenerContext context = Listener.GetContext();
                context.Response.OutputStream.Write(Picture.ToArray(), 0, (int)Picture.Length);
                context.Response.Close();
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.AbsolutePath);
                }
            }
        }
    }

    public class ProgramTests : IClassFixture<Local>
    {
        readonly Local Local;
        readonly string ConfigFile;
        readonly string Exe = typeof(Program).Assembly.Location;

        public ProgramTests(Local local)
        {
            Local = local;
            ConfigFile = local.Folder + "\\" + "weprint.conf";
        }

        [Fact]
        public void SetupRegistersTheProtocol()
        {
            // Removing the config and the weprint key first means a non-null Command can only come
            // from this run of the exe, started with no arguments.
            File.Delete(ConfigFile);
            Registry.ClassesRoot.DeleteSubKeyTree("weprint", false);
            Assert.True(RunUntil(() => Command() != null));
            // The expected command is the quoted exe path followed by %1, where Windows puts the
            // clicked link.
            Assert.Equal("\"" + Exe + "\" %1", Command());
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("weprint"))
            {
                Assert.Equal(Exe, key.GetValue("URL Protocol"));
            }
        }

        [Fact]
        public void SettingSavesTheChosenPrinter()
        {
            File.Delete(ConfigFile);
            Reload();
            // Setting fills its drop-down from Program.PrinterList, so the installed printers are
            // added first; the test expects one of them to be named "PDF".
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                Program.PrinterList.Add(printer);
            }
            using (Setting setting = new Setting())
            {
                setting.Show();
                setting.comboBoxPrinter.SelectedItem = "PDF";
                // While the Save click runs, this timer fires every 500 ms and closes each open
                // form other than the setting window; it is stopped once PerformClick returns.
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 500 };
                closer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != setting).ToArray())
                    {
                        box.Close();
                    }
                };
                closer.Start();
                setting.buttonSave.PerformClick();
                closer.Stop();
            }
            // Clearing the cache again makes GetConfig read the value back from the file SetConfig
            // wrote, not from memory.
            Reload();
            Assert.Equal("PDF", Program.GetConfig("Printer"));
        }

        [Fact]
        public void PongFetchesTheAddress()
        {
            File.WriteAllText(ConfigFile, "Printer=PDF");
            // The link and the address go as one argument because RunUntil quotes each argument;
            // the test passes once the server has logged /pong.
            Assert.True(RunUntil(() => Asked("/pong"), "weprint://pong " + Local.Url + "pong"));
        }

        [Fact]
        public void PrintPutsThePictureAtThePageTopLeft()
        {
            File.WriteAllText(ConfigFile, "Printer=PDF");
            // The printed PDF is sought in a PDF folder under the user profile, taking the first
            // file written since started that pdftoppm can rasterise.
            string pdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            string page = Path.Combine(Local.Folder, "page");
            DateTime started = DateTime.Now;
            string printed = null;
            Assert.True(RunUntil(() => Directory.Exists(pdfFolder) && (printed = Directory.GetFiles(pdfFolder, "*.pdf")
                .FirstOrDefault(pdf => File.GetLastWriteTime(pdf) >= started && Rasterise(pdf, page))) != null, "weprint://print", Local.Url + "picture.png"));
            File.Delete(printed);
            using (Bitmap bitmap = new Bitmap(page + ".png"))
            {
                // At 72 dpi one pixel is one point, so pixel (10, 10) falls inside the 200x200 red
                // picture only if it sits at the page's top left.
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(10, 10).ToArgb());
            }
        }

        [Fact]
        public void ConfigRules()
        {
            // Keys match case-insensitively, and lines starting with #, // or ; are skipped. Text
            // after #, // or ; is dropped, and both \n and \r\n end lines; for example,
            // "PRINTER=PDF#note" gives printer = "PDF".
            File.WriteAllText(ConfigFile, "PRINTER=PDF#note\n#printer=Hash\n//printer=Slash\n;printer=Semicolon\r\nPaper=A4//note\nMode=fast;note\n");
            Reload();
            Assert.Equal("PDF", Program.GetConfig("printer"));
            Assert.Equal("A4", Program.GetConfig("PAPER"));
            Assert.Equal("fast", Program.GetConfig("Mode"));
            // A key absent from the file reads as an empty string, not null.
            Assert.Equal("", Program.GetConfig("Missing"));
            Assert.True(Program.SetConfig("Paper", "A3"));
            Reload();
            // SetConfig changed only Paper; Printer keeps its value after the reload.
            Assert.Equal("PDF", Program.GetConfig("Printer"));
            Assert.Equal("A3", Program.GetConfig("Paper"));
        }

        [Fact]
        public void LinkIsUnheededWhenThePrinterIsNotInstalled()
        {
            File.WriteAllText(ConfigFile, "Printer=NoSuchPrinter");
            Registry.ClassesRoot.DeleteSubKeyTree("weprint", false);
            // Registration shows that the exe has started; the link's address must then never have
            // been requested.
            Assert.True(RunUntil(() => Command() != null, "weprint://pong " + Local.Url + "unheeded"));
            Assert.False(Asked("/unheeded"));
        }

        // Starts WePrint.exe as the browser would, waits (30 s at most) until done() holds, then ends it.
        bool RunUntil(Func<bool> done, params string[] args)
        {
            // Each argument is quoted so that a link reaches the exe whole; with UseShellExecute
            // false, the child inherits XDG_DATA_HOME.
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false }))
            {
                try
                {
                    // Polls every 100 ms for up to 300 rounds, about 30 s, then checks done() once
                    // more so a result reached during the last wait still counts.
                    for (int i = 0; i < 300 && !done(); i++)
                    {
                        Thread.Sleep(100);
                    }
                    return done();
                }
                finally
                {
                    // The exe is killed even when done() held, so no instance outlives its test.
                    process.Kill();
                }
            }
        }

        bool Asked(string path)
        {
            lock (Local.Requests)
            {
                return Local.Requests.Contains(path);
            }
        }

        static string Command()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("weprint\\shell\\open\\command"))
            {
                // Null when the key is missing; otherwise the key's default value.
                return key?.GetValue("") as string;
            }
        }

        static bool Rasterise(string pdf, string png)
        {
            // -singlefile writes only the first page, to png + ".png"; exit code 0 means the
            // render succeeded.
            Process process = Process.Start("pdftoppm", "-png -r 72 -singlefile \"" + pdf + "\" \"" + png + "\"");
            process.WaitForExit();
            return process.ExitCode == 0;
        }

        // Program reads weprint.conf once and keeps its keys: empty them so that GetConfig reads the file again.
        static void Reload()
        {
            ((Dictionary<string, string>)typeof(Program).GetField("ConfigKeys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }
    }
}
