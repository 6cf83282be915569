/*
 * Starts a bundled VNC viewer process, giving it an environment and arguments built from the
 * command line and an optional INI-style config file. Main sorts the arguments into a config file,
 * a server and a verbose flag, then builds a launcher. The launcher's constructor finds the
 * install folders for the process bitness and checks that the viewer exists. It may offer to
 * remove stale per-user file associations, and it reads proxy settings from the config file.
 * Launch then passes these values to the viewer as environment variables and arguments. Errors the
 * code detects are shown in a message box and end the process with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace welvalix {
    public class WelvaLix {
        private const string AppName = "NICE Viewer";
        /// <summary>
        /// Config file path from the command line, or null; GetParam reads from it and Launch
        /// passes it on as -config.
        /// </summary>
        private string VNC_FILE;
        private string DCV_SERVER;
        private bool DCV_VERBOSE;
        /// <summary>
        /// The DCV subfolder next to the executable when it exists, otherwise the executable's own
        /// folder.
        /// </summary>
        private string DCV_ROOT;
        private string DCV_PATH;
        private string RVN_RECEIVER_PATH;
        /// <summary>
        /// The three proxy fields are set only when the config file names a proxy; otherwise they
        /// stay null and Launch leaves the matching variables out.
        /// </summary>
        private string DCV_PROXY_TYPE;
        private string DCV_PROXY_SERVER;
        private string DCV_PROXY_PORT;
        private string VNC_VIEWER;
        private const string syntax = "Syntax:\nwelvalix" + "\u00A0" + "[-h|--help]" + "\u00A0" + "[--verbose]" + "\u00A0" + "[configfile|server[:display|::port]]";

        /// <summary>
        /// Reads one key from an INI-style file through the Win32 API.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern uint GetPrivateProfileString (string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// Shows an error box and throws when the viewer is missing or the proxy settings are
        /// invalid; Main turns the exception into exit code 1.
        /// </summary>
        private WelvaLix(string file, string server, bool verbose) {
            VNC_FILE = file;
            DCV_SERVER = server;
            DCV_VERBOSE = verbose;
            DCV_ROOT = null;
            DCV_PATH = null;
            RVN_RECEIVER_PATH = null;
            DCV_PROXY_TYPE = null;
            DCV_PROXY_SERVER = null;
            DCV_PROXY_PORT = null;

            string arch;
            // A pointer size of 8 means a 64-bit process, so folder names get the suffix 64
            // (bin64, lib64, VNC64); a 32-bit process uses bin, lib and VNC.
            if (Marshal.SizeOf(typeof(IntPtr)) == 8) {
                arch = "64";
            } else {
                arch = "";
            }

            string exe_path = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string path = Path.Combine(exe_path, "DCV");
            bool dcv_root_exists = Directory.Exists(path);

            if (dcv_root_exists) {
                DCV_ROOT = path;
            } else {
                 DCV_ROOT = exe_path;
            }

            // Stale file associations are looked for only when there is no DCV subfolder.
            if (!dcv_root_exists)
                cleanupFileAssociation();

            VNC_VIEWER = Path.Combine(exe_path, "RealVNC\\VNC" + arch + "\\vncviewer.exe");
            if (!File.Exists(VNC_VIEWER)) {
                BoxError("Missing VNC Viewer:\n" + VNC_VIEWER);
                throw new FileNotFoundException(VNC_VIEWER);
            }

            // The bundled folders go ahead of the inherited Path so the child finds them first;
            // for a 64-bit process with a DCV folder this gives exe\DCV\bin64;exe\DCV\lib64;the
            // VNC64 folder;old Path.
            DCV_PATH =  Path.Combine(DCV_ROOT,"bin"+arch) + ";"  +  Path.Combine(DCV_ROOT,"lib"+arch) + ";" + Path.Combine(exe_path,"RealVNC\\VNC"+arch) + ";" + Environment.GetEnvironmentVariable("Path");

            RVN_RECEIVER_PATH = Path.Combine(DCV_ROOT,"bin"+arch);

            // Proxy keys may sit in the Connection or Options section; they are read only when a
            // config file was given.
            if (file != null) {
                string connections_proxy_server = GetParam("Connection", "ProxyServer");
                string connections_proxy_type   = GetParam("Connection", "ProxyType");

                string options_proxy_server   = GetParam("Options", "ProxyServer");
                string options_proxy_type     = GetParam("Options", "ProxyType");
                
                bool found_connection_proxy_server = !String.IsNullOrEmpty(connections_proxy_server);
                bool found_connection_proxy_type = !String.IsNullOrEmpty(connections_proxy_type);
                bool found_option_proxy_server = !String.IsNullOrEmpty(options_proxy_server);
                bool found_option_proxy_type = !String.IsNullOrEmpty(options_proxy_type);
                
                string[] proxy = null;
                string proxy_type = null;
                
                // A proxy server named in both sections is rejected, even when both values agree.
                if (found_connection_proxy_server) {
                    if (found_option_proxy_server)  {
                        BoxError("Ambiguous configuration:\nproxy parameters defined in two places");
                        throw new ArgumentException(file);
                    }
                }

                if (found_connection_proxy_server) {
                    proxy = connections_proxy_server.Trim().Split(':');
                    // The proxy type is taken only from the same section that supplied the server.
                    if (found_connection_proxy_type) {
                        proxy_type = connections_proxy_type.Trim();
                    }
                } else if (found_option_proxy_server) {
                    proxy = options_proxy_server.Trim().Split(':');
                    if (found_option_proxy_type) {
                        proxy_type = options_proxy_type.Trim();
                    }
                }
                
                // Splitting on ':' must give exactly two parts, host and port: ':8080' gives
                // localhost and 8080, 'px:3128' gives px and 3128, and 'px' or 'a:b:c' is
                // rejected.
                if (proxy != null) {
                    if (proxy.Length==2) {
                        if (String.IsNullOrEmpty(proxy[0])) {
                            DCV_PROXY_SERVER="localhost";
                        } else {
                            DCV_PROXY_SERVER=proxy[0];
                        }
                        if (String.IsNullOrEmpty(proxy[1])) {
                            BoxError("Ambiguous configuration:\nproxy server port is missing");
                            throw new ArgumentException(file);
                        }
                        DCV_PROXY_PORT=proxy[1];

                        // Only 'socks', in any letter case, selects SOCKS5; any other type, or no
                        // type, gives HTTP.
                        if (proxy_type != null && proxy_type.Equals("socks",StringComparison.InvariantCultureIgnoreCase)) {
                            DCV_PROXY_TYPE="SOCKS5";
                        } else {
                            DCV_PROXY_TYPE="HTTP";
                        }
                    } else {
                        BoxError("Ambiguous configuration:\ninvalid proxy server");
                        throw new ArgumentException(file);
                    }
                }
            }

            // Verbose mode shows the resolved settings before the viewer starts; unset proxy
            // fields show as blank.
            if (verbose) {
                BoxInfo("\nDCV_ROOT\t"+DCV_ROOT+"\nDCV_SERVER\t"+ DCV_SERVER+"\nPROXY_TYPE\t"+ DCV_PROXY_TYPE+"\nPROXY_SERVER\t"+DCV_PROXY_SERVER+"\nPROXY_PORT\t"+DCV_PROXY_PORT+ "\nVNC_VIEWER\t"+ VNC_VIEWER);
            }
        }

        private static void BoxInfo(string message) {
            MessageBox.Show(message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private static void BoxError(string message) {
            MessageBox.Show(message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Returns an empty string when the key is missing, because of the empty default; values
        /// longer than 254 characters come back cut short by the 255-character buffer.
        /// </summary>
        private string GetParam(string Section, string Key) {
            StringBuilder ReturnedString = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", ReturnedString, 255, VNC_FILE);
            return ReturnedString.ToString();
        }

        private void Launch() {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            // The environment starts as a copy of this process's own; each non-empty value adds or
            // replaces one variable.
            if (!String.IsNullOrEmpty(DCV_PATH))
                startInfo.EnvironmentVariables["Path"]=DCV_PATH;
            if (!String.IsNullOrEmpty(RVN_RECEIVER_PATH))
                startInfo.EnvironmentVariables["RVN_RECEIVER_PATH"]=RVN_RECEIVER_PATH;
            if (!String.IsNullOrEmpty(DCV_ROOT))
                startInfo.EnvironmentVariables["DCV_ROOT"]=DCV_ROOT;
            if (!String.IsNullOrEmpty(DCV_PROXY_TYPE))
                startInfo.EnvironmentVariables["DCV_PROXY_TYPE"]=DCV_PROXY_TYPE;
            if (!String.IsNullOrEmpty(DCV_PROXY_SERVER))
                startInfo.EnvironmentVariables["DCV_PROXY_SERVER"]=DCV_PROXY_SERVER;
            if (!String.IsNullOrEmpty(DCV_PROXY_PORT))
                startInfo.EnvironmentVariables["DCV_PROXY_PORT"]=DCV_PROXY_PORT;

            // UseShellExecute must be false for the EnvironmentVariables set above to reach the
            // child.
            startInfo.UseShellExecute = false;
            startInfo.FileName = VNC_VIEWER;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Arguments are built by appending, so verbose mode with a file and a server gives:
            // -console -config "x.vnc" host:1.
            if (DCV_VERBOSE) {
                startInfo.EnvironmentVariables["DCV_VERBOSE"]="1";
                startInfo.Arguments = " -console";
            }
            if (VNC_FILE != null) {
                startInfo.Arguments += " -config \""+VNC_FILE+"\"";
            }
            if (DCV_SERVER != null) {
                startInfo.Arguments += " "+DCV_SERVER;
            }
            try {
                Process.Start(startInfo);
            } catch (Exception e) {
                BoxError("Cannot start VNC Viewer:\n" + VNC_VIEWER + "\n\n" + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Looks up the open command of two per-user file classes; if either command's program no
        /// longer exists, asks the user and on Yes deletes related per-user class keys.
        /// </summary>
        private void cleanupFileAssociation() {
            bool loadVNCExt = false;
            bool loadDCVExt = false;

            // The value is the open command: a program path in quotes runs up to the closing
            // quote, else the first space-separated token is taken as the program path.
            string vncRefFile = (string) Registry.GetValue("HKEY_CURRENT_USER\\Software\\Classes\\vnc_auto_file\\shell\\open\\command",null,"");
            // GetValue gives null for a missing key and "" for a missing value, and both skip the
            // check.
            if (!String.IsNullOrEmpty(vncRefFile)) {
                string[] tokensRef = vncRefFile.StartsWith("\"") ? vncRefFile.Substring(1).Split('"') : vncRefFile.Split(new char[] { ' ' });
                // "C:\A B\v.exe" "%1" yields C:\A B\v.exe, while C:\v.exe %1 yields C:\v.exe; the
                // check fails when that file is gone.
                if (!File.Exists(tokensRef[0].Replace("\"", String.Empty))) {
                    loadVNCExt = true;
                }
            }

            string dcvRefFile = (string) Registry.GetValue("HKEY_CURRENT_USER\\Software\\Classes\\VNC.ConnectionInfo\\shell\\open\\command",null,"");
            if (!String.IsNullOrEmpty(dcvRefFile)) {
                string[] tokensRef = dcvRefFile.StartsWith("\"") ? dcvRefFile.Substring(1).Split('"') : dcvRefFile.Split(new char[] { ' ' });
                if (!File.Exists(tokensRef[0].Replace("\"", String.Empty))) {
                    loadDCVExt = true;
                }
            }

            // One question covers both classes, but only the classes whose check failed get their
            // keys deleted.
            if (loadVNCExt || loadDCVExt) {
                DialogResult answer = MessageBox.Show("Do you want to associate .dcv and .vnc file to WelvaLix?", "NICE Viewer File Association", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                switch (answer)
                {
                    case DialogResult.Yes:
                        if (loadVNCExt) {
                            // Each listed key that exists is deleted and missing ones are skipped;
                            // other errors are swallowed to keep launch going.
                            try {
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\welvalix.bat", false);
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\vnc_auto_file", false);
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.vnc", false);
                            } catch { }
                        }
                        if (loadDCVExt) {
                            try {
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\NICE\WelvaLix", false);
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\RegisteredApplications\WelvaLix", false);
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DCV.ConnectionInfo", false);
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.dcv", false);

                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\VNC.ConnectionInfo", false);
                                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.vnc", false);
                            } catch { }
                        }
                        break;

                    case DialogResult.No:
                        break;
                }
            }
        }

        /// <summary>
        /// Each argument is a help flag, --verbose, an existing file (the config), an unknown dash
        /// option, or otherwise a server; a later file or server replaces an earlier one.
        /// </summary>
        public static void Main(string[] args) {
            bool verbose = false;
            string file = null;
            string server = null;
            Application.EnableVisualStyles();

            // More than two arguments is a syntax error with exit code 1.
            if (args.Length > 2) {
                BoxError(syntax);
                Environment.Exit(1);
            }

            for (int i=0;i<args.Length;i++) {
                if (args[i] == "-h" || args[i] == "--help") {
                    BoxInfo(syntax);
                    Environment.Exit(0);
                } else if (args[i] == "--verbose") {
                    verbose = true;
                } else if (File.Exists(args[i])) {
                    file = args[i];
                } else if (args[i].StartsWith("-")) {
                    BoxError("Unknown option:\n"+args[i]+"\n\n"+syntax);
                    Environment.Exit(1);
                } else {
                    server = args[i];
                }
            }

            // Exits with 0 once the viewer process has started, without waiting for it; any
            // exception from setup or start gives 1.
            try {
                WelvaLix v = new WelvaLix(file, server, verbose);
                v.Launch();
                Environment.Exit(0);
            } catch (Exception) {
                Environment.Exit(1);
            }
        }
    }
}
