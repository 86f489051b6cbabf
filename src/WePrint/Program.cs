using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Drawing.Printing;
using System.Net;

namespace WePrint
{
    class Program
    {
        /// <summary>
        /// Saved printer name, cleared to empty when it is not among the installed printers, which
        /// sends Main into the setup path.
        /// </summary>
        internal static string Printer = "";
        internal static string Protocol = "";
        internal static string ProtocolTo = "";
        internal static string ProtocolData = "";
        static string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "weprint.conf";
        /// <summary>
        /// Cache of the config file with lowercased keys; while it is empty, GetConfig tries to
        /// read the file again.
        /// </summary>
        static Dictionary<string, string> ConfigKeys = new Dictionary<string, string>();
        internal static List<string> PrinterList = new List<string>();

        [STAThread]
        static void Main(string[] args)
        {
            // The thread is not marked as background, so the process stays alive until it calls
            // Environment.Exit, even after Main returns.
            Thread ThreadExit = new Thread(new ThreadStart(CallExit));
            ThreadExit.Start();

            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                PrinterList.Add(printer);
            }

            Printer = GetConfig("Printer");

            // Arguments are only parsed when the saved printer is installed, so with no valid
            // printer ProtocolTo stays empty and setup runs even if a link was passed.
            if (PrinterList.Contains(Printer))
            {
                ProcessInput(args);
            }
            else
            {
                Printer = "";
            }

            if (string.IsNullOrEmpty(Printer) || string.IsNullOrEmpty(ProtocolTo))
            {
                bool isAuthed = false;
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    try
                    {
                        RegistryKey root = Registry.ClassesRoot;
                        // Keys are opened writable and created when missing, so running setup
                        // again only overwrites the values.
                        RegistryKey _protocol = root.OpenSubKey("weprint", true);
                        if (_protocol == null)
                        {
                            _protocol = root.CreateSubKey("weprint", true);
                        }
                        RegistryKey _command = root.OpenSubKey("weprint\\shell\\open\\command", true);
                        if (_command == null)
                        {
                            _command = root.CreateSubKey("weprint\\shell\\open\\command", true);
                        }
                        _protocol.SetValue("", "URL:WePrint Protocol", RegistryValueKind.ExpandString);
                        // Marks the key as a URL protocol, and the command passes the whole link
                        // as %1, so the shell starts this executable with the link as its
                        // arguments.
                        _protocol.SetValue("URL Protocol", Application.ExecutablePath, RegistryValueKind.ExpandString);
                        _command.SetValue("", "\"" + Application.ExecutablePath + "\" %1", RegistryValueKind.ExpandString);
                        // Only reached when every registry write succeeded; a denied write skips
                        // this, and the error box below is shown instead.
                        isAuthed = true;
                    }
                    catch (UnauthorizedAccessException)
                    { }
                }

                if (isAuthed)
                {
                    Setting setting = new Setting();
                    setting.WindowState = FormWindowState.Normal;
                    Application.Run(setting);
                }
                else
                {
                    MessageBox.Show("请以管理员身份运行此程序", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                if (ProtocolTo == "pong")
                {
                    // Only http and https data is requested; the response is discarded and any
                    // failure is ignored.
                    if (!string.IsNullOrEmpty(ProtocolData) && (ProtocolData.StartsWith("http://") || ProtocolData.StartsWith("https://")))
                    {
                        try
                        {
                            new WebClient().DownloadString(ProtocolData);
                        }
                        catch { }
                    }
                }
                else if (ProtocolTo == "print")
                {
                    try
                    {
                        // Failures while downloading or decoding the image fall to the outer catch
                        // and show a transfer error box.
                        WebRequest Request = WebRequest.Create(ProtocolData);
                        WebResponse Response = Request.GetResponse();
                        using (Stream dataStream = Response.GetResponseStream())
                        {
                            System.Drawing.Image Image = System.Drawing.Image.FromStream(dataStream);
                            if (Image != null)
                            {
                                try
                                {
                                    PrintDocument Document = new PrintDocument();
                                    // Zero margins with the origin not at the margins put the
                                    // image at the top-left of the printable area, drawn at its
                                    // own size without scaling to the page.
                                    Document.OriginAtMargins = false;
                                    Document.PrinterSettings = new PrinterSettings();
                                    Document.PrinterSettings.DefaultPageSettings.Landscape = false;
                                    Document.PrinterSettings.DefaultPageSettings.PrinterSettings.PrinterName = Printer;
                                    Document.PrinterSettings.DefaultPageSettings.Margins.Top = 0;
                                    Document.PrinterSettings.DefaultPageSettings.Margins.Left = 0;
                                    Document.PrinterSettings.DefaultPageSettings.Margins.Right = 0;
                                    Document.PrinterSettings.DefaultPageSettings.Margins.Bottom = 0;
                                    // HasMorePages is never set, so exactly one page is printed.
                                    Document.PrintPage += new PrintPageEventHandler((object sender, PrintPageEventArgs e) => {
                                        e.Graphics.DrawImage(Image, new System.Drawing.Point(0, 0));
                                        e.Graphics.Dispose();
                                    });
                                    Document.EndPrint += new PrintEventHandler((object sender, PrintEventArgs e) => {
                                        // Ends the message loop once spooling finishes.
                                        Exit();
                                    });
                                    Document.Print();
                                }
                                catch (Exception Exception)
                                {
                                    MessageBox.Show(Exception.Message, "打印错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                        }
                    }
                    catch
                    {
                        MessageBox.Show("打印内容传送失败", "打印错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            Application.ExitThread();
            Application.Exit();
        }

        static internal void CallExit()
        {
            // One minute, after which the process ends with exit code 0 whatever is still running.
            Thread.Sleep(1000 * 60);
            Environment.Exit(0);
        }

        static internal void Exit()
        {
            Application.ExitThread();
            Application.Exit();
        }

        /// <summary>
        /// Rejoins the non-blank arguments with single spaces, because a link containing spaces can
        /// arrive split across several arguments, then splits it at "://" and at the first space.
        /// When "://" is missing or at position 0, nothing is set. The joined string is returned,
        /// but Main ignores it.
        /// </summary>
        static string ProcessInput(string[] args)
        {
            string input = "";
            foreach (string part in args)
            {
                if (!string.IsNullOrEmpty(part.Trim())) 
                {
                    if (string.IsNullOrEmpty(input))
                    {
                        input = part;
                    }
                    else
                    {
                        input += " " + part;
                    }
                }
            }

            int ProtocolPos = input.IndexOf("://");
            if (ProtocolPos > 0)
            {
                Protocol = input.Substring(0, ProtocolPos);
                string body = input.Substring(ProtocolPos + 3);
                if (body.EndsWith("/")) body = body.TrimEnd(new char[] { '/' });
                // A space at index 0 is not treated as a separator, so then the whole body becomes
                // ProtocolTo and ProtocolData stays empty.
                if (body.IndexOf(' ') > 0)
                {
                    ProtocolTo = body.Substring(0, body.IndexOf(' '));
                    ProtocolData = body.Substring(body.IndexOf(' ') + 1);
                }
                else
                {
                    ProtocolTo = body;
                }
            }

            return input;
        }

        /// <summary>
        /// Lookup is case-insensitive because keys are lowercased on load and on lookup; a missing
        /// key or unreadable file yields "".
        /// </summary>
        static internal string GetConfig(string key)
        {
            if (ConfigKeys.Count == 0 && File.Exists(ConfigFile))
            {
                try
                {
                    StreamReader reader = new StreamReader(ConfigFile);
                    // Splitting on both CR and LF with empty entries removed handles any line
                    // ending and skips blank lines.
                    string[] lines = reader.ReadToEnd().Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach(string _line in lines)
                    {
                        // Lines starting with ';', '#' or '/' are skipped as whole-line comments.
                        if (_line[0] != ';' && _line[0] != '#' && _line[0] != '/')
                        {
                            // Everything from the first ";", "#" or "//" is dropped, so a value
                            // containing one of them is cut there, and spaces around '=' are kept,
                            // so "Printer = A" stores key "printer " and value " A".
                            string[] comments = _line.Split(new string[] { ";", "#", "//" }, StringSplitOptions.RemoveEmptyEntries);
                            string[] line = comments[0].Split(new char[] { '=' });
                            // Lines with no '=' or with more than one '=' are ignored; a later
                            // line with the same key overrides an earlier one.
                            if (line.Length == 2)
                            {
                                if (ConfigKeys.ContainsKey(line[0].ToLower()))
                                {
                                    ConfigKeys[line[0].ToLower()] = line[1];
                                }
                                else
                                {
                                    ConfigKeys.Add(line[0].ToLower(), line[1]);
                                }
                            }
                        }
                    }
                    reader.Close();
                }
                catch { }
            }
            if (!ConfigKeys.ContainsKey(key.ToLower()))
                return "";
            return ConfigKeys[key.ToLower()];
        }

        static internal bool SetConfig(string key, string val)
        {
            try
            {
                // Loads the existing file into the cache first, so rewriting it keeps the other
                // keys; the key name passed is irrelevant.
                GetConfig("Empty");
                key = key.ToLower();
                if (ConfigKeys.ContainsKey(key))
                {
                    ConfigKeys[key] = val;
                }
                else
                {
                    ConfigKeys.Add(key, val);
                }
                // The file is rebuilt from the cache as lowercase key=value lines joined by CRLF,
                // so comments and original key casing in the file are not kept.
                string content = "";
                foreach (var cfgkey in ConfigKeys)
                {
                    if (!string.IsNullOrEmpty(content))
                    {
                        content += "\r\n";
                    }
                    content += cfgkey.Key + "=" + cfgkey.Value;
                }
                StreamWriter sw = new StreamWriter(ConfigFile, false);
                sw.Write(content);
                sw.Close();
                return true;
            }
            catch
            {
                // Any failure, including a failed write, is reported only as false, while the
                // cache keeps the new value.
                return false;
            }
        }
    }
}
