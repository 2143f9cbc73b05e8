/*
 * Keeps an application folder in step with a SOAP update service, and can also send packed files
 * back to it. Check is the entry point. It may hand off to an already running copy of the process.
 * Otherwise it builds the service proxy in _soapServ, fetches the update description and drops
 * ignored patches. Then it installs missing plugins, downloads changed files and starts the listed
 * programs. Check and its helpers share _soapServ, _strUpdatePath, _UpdateFiles and cancelAction,
 * and report only through the events, so a GUI or headless caller can follow progress. UploadFile
 * packs files into a temporary zip and sends it to the service in numbered chunks.
 */
using nxSecSetter;
using System;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using BrariVia.de.dalmemex.soap;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using BrariVia.BusinessLogic.SoapExtension;
using BrariVia.BusinessLogic.SoapExtension.SoapExtensionLib;
using System.Web.Services.Configuration;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrariVia.Update
{
    /// <summary>
    /// Check and its helpers keep their state in plain instance fields, so successive calls on one
    /// instance see each other's values; cancelAction in particular is set once and never cleared.
    /// </summary>
    public class UpdateClient
    {
        /// <summary>
        /// ShowWindow flags: Activates and displays the window. If the window is minimized or maximized, the system restores it to its original size and position.
        /// </summary>
        private const int SW_SHOWNORMAL = 1;

        public delegate void DebugInfo(object sender, string DebugMessage);
        /// <summary>
        /// Max and Pos carry a file count and a zero-based index when raised from CheckFile, but a
        /// byte total and a byte count when raised from DownloadPluginFile, so handlers cannot
        /// assume one unit.
        /// </summary>
        public delegate void EventDownload(object sender, int Max, int Pos);
        /// <summary>
        /// percent runs from 0 to 100 as computed in ProgressUpdate; totalSize is the total the
        /// SOAP progress extension reports for the current message.
        /// </summary>
        public delegate void EventDownloadFile(object sender, double percent, double totalSize);
        /// <summary>
        /// UpdatedFiles is the _UpdateFiles counter, the number of files DecodeZipAndSave has
        /// written so far.
        /// </summary>
        public delegate void EventFinishFiles(object sender, int UpdatedFiles);
        public delegate void EventFinsih(object sender);
        public delegate void EventUpdate(object sender, string Message);
        /// <summary>
        /// dPercent is the read position of the zip file times 100 divided by its length, raised
        /// after each chunk the service accepts.
        /// </summary>
        public delegate void EventUploadFile(object sender, double dPercent);

        /// <summary>
        /// SetForegroundWindow move thread that owns the specified window into the foreground and activates the window.
        /// </summary>
        /// <param name="hWnd">Handle to the window that should be activated and brought to the foreground</param>
        /// <returns>If the window was brought to the foreground, the return value is true.If the window was not brought to the foreground, the return value is false.</returns>
        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// ShowWindowAsync sets the show state of a window without waiting for the operation to complete.
        /// </summary>
        /// <param name="hWnd">Handle to the window.</param>
        /// <param name="cmdShow">Specifies how the window is to be shown.This parameter can be one of the WindowShowStyle members.</param>
        /// <returns>If the function succeeds, the return value is nonzero.If the function fails, the return value is zero.</returns>
        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        public event EventUploadFile OnUploadFile;
        public event EventUpdate OnUpdate;
        public event EventDownload OnDownload;
        public event EventDownloadFile OnDownloadFile;
        /// <summary>
        /// _OnFinish raises this and then OnFinishFiles, so handlers of both events see them in
        /// that order.
        /// </summary>
        public event EventFinsih OnFinish;
        public event EventFinishFiles OnFinishFiles;
        public event DebugInfo OnDebugInfo;
        /// <summary>
        /// Carries the path of the backup folder the first time DecodeZipAndSave creates it in a
        /// run.
        /// </summary>
        public event EventUpdate OnUpdateDirCreated;

        /// <summary>
        /// Check hands this to the proxy unchanged, while TransferFile appends "/Main.asmx" to it.
        /// </summary>
        private string _UpdateUrl;
        /// <summary>
        /// Rebuilt by each Check. DownloadFile calls GetFile on it, so DownloadFile and
        /// DownloadPluginFile's cache path only work after Check has set it up.
        /// </summary>
        private UpService _soapServ;
        /// <summary>
        /// When true, DecodeZipAndSave gives up on a locked file at once (result 99) instead of
        /// asking the user to retry.
        /// </summary>
        private bool _bNoGui;
        /// <summary>
        /// Incremented once per file DecodeZipAndSave writes. It is only zeroed by InitClass, so it
        /// adds up over several Check calls on one instance.
        /// </summary>
        private int _UpdateFiles;
        /// <summary>
        /// The dated backup folder for the current run. Check clears it, and DecodeZipAndSave
        /// creates it on the first file it moves aside.
        /// </summary>
        private string _strUpdatePath;
        /// <summary>
        /// Keys are lower-cased file names from AddNotToDownload. CheckFile looks up the
        /// lower-cased name of each file, so matching ignores case.
        /// </summary>
        public Hashtable _htNotToDownload;
        /// <summary>
        /// Suppresses only the step messages Check itself sends through OnUpdate. CheckFile and
        /// CheckPlugins still raise OnUpdate for each file or plugin they fetch.
        /// </summary>
        public bool _DontShowDebugLogging;
        /// <summary>
        /// When true, an existing file is moved into the run's backup folder before being replaced,
        /// rather than deleted.
        /// </summary>
        public bool _MakeCopyOfUpdatesFiles;
        /// <summary>
        /// Chooses a 15 second instead of a 60 second timeout for the GetUpdate call only;
        /// downloads always get 200 seconds.
        /// </summary>
        public bool _UseSmallTimeOut;
        /// <summary>
        /// Dient zum Setzen von BenutzerFlags. Man kann dieses Flags zur Übergabe von
        /// beliebigen Information an die aufrufende Anwendung benutzen.
        /// </summary>
        public object Tag { get; set; }

        #region Aktion abbrechen

        /// <summary>
        /// Read between steps by Check, CheckPlugins, CheckFile and DownloadFile. Because nothing
        /// resets it, a later Check on the same instance returns false at its first test, after the
        /// proxy is built but before GetUpdate.
        /// </summary>
        private bool cancelAction = false;
        /// <summary>
        /// Bricht die laufende Update Aktion ab.
        /// </summary>
        public void CancelAction()
        {
            // Only raises the flag. Work in progress stops at the next point that tests it, such
            // as between files or around a GetFile call, not in the middle of a transfer.
            this.cancelAction = true;
        }

        /// <summary>
        /// Gibt einen Wert zurück, ob die Aktion abgebrochen wurde
        /// </summary>
        public bool CanceledAction
        {
            get { return this.cancelAction; }
        }
        #endregion

        #region IgnoredPatches erlaubt bestimmte Patches zu überspringen
        /// <summary>
        /// Compared with plugin and run names using ==, so a match needs the exact case; null means
        /// nothing is removed.
        /// </summary>
        private string[] ignoredPatches = null;
        /// <summary>
        /// Gibt eine Array von Strings (Dateinamen), welche beim Update
        /// ignoriert werden sollen.
        /// </summary>
        public string[] IgnoredPatches
        {
            get { return ignoredPatches; }
            set { ignoredPatches = value; }
        }
        #endregion

        #region IgnoreFiles erlaubt bestimmte Files vom Update auszuschließen
        /// <summary>
        /// Compared with each file's Name in CheckFile, ignoring case under the current culture,
        /// unlike IgnoredPatches.
        /// </summary>
        private string[] ignoreFiles = null;

        public string[] IgnoreFiles
        {
            get { return ignoreFiles; }
            set { ignoreFiles = value; }
        }
        #endregion

        #region DownloadLocations erlaubt bestimmte Kaches anzugeben, um diese zu verwenden
        /// <summary>
        /// URL prefixes. When a plugin's DownloadPfad starts with one, DownloadPluginFile first
        /// tries to fetch the file through the service's GetFile instead of over HTTP.
        /// </summary>
        private List<string> downloadLocations = null;

        public List<string> DownloadLocations
        {
            get { return downloadLocations; }
            set { downloadLocations = value; }
        }
        #endregion


        /// <summary>
        /// Der genutzte Updateserver
        /// </summary>
        public UpdateClient()
        {
            // Default endpoint. The string constructor or the UpdateUrl setter replaces it, and it
            // must be final before Check builds the proxy.
            _UpdateUrl = "https://soap.vereinupdate.example/updateservice";
            _bNoGui = false;
            _UseSmallTimeOut = false;
            AddSSLSecurity();
        }
        public UpdateClient(bool NoGui)
            : this()
        {
            // A headless client also hides Check's step messages, so it neither prompts nor
            // reports those steps.
            _bNoGui = NoGui;
            _DontShowDebugLogging = NoGui;
            InitClass();

        }
        public UpdateClient(string strUpdateUrl)
            : this()
        {
            _UpdateUrl = strUpdateUrl;
            // A custom endpoint gets the short 15 second timeout for GetUpdate.
            _UseSmallTimeOut = true;
            InitClass();
        }
        private void InitClass()
        {
            _UpdateFiles = 0;
        }
        public string UpdateUrl
        {
            get { return _UpdateUrl; }
            set { _UpdateUrl = value; }
        }
        /// <summary>
        /// Prüft ob die Applikation schon gestartet wurde
        /// </summary>
        /// <returns></returns>
        public bool CheckInstance()
        {
            // Returns true only when another process with this process's name exists, after
            // restoring and focusing that process's main window.
            Process thisProc = RunningInstance();

            if (thisProc == null) { return false; }
            HandleRunningInstance(thisProc);

            return true;
        }
        /// <summary>
        /// Wenn der RunningInstance gefunden wurde, bringt diese Gefunden Instance in den Vordergrund
        /// </summary>
        /// <param name="instance"></param>
        public static void HandleRunningInstance(Process instance)
        {
            // The window is restored to normal size before SetForegroundWindow so a minimised
            // instance becomes visible as well as active.
            ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL);
            SetForegroundWindow(instance.MainWindowHandle);
        }
        /// <summary>
        /// Prüft ob die Application schon gestartet wurde
        /// </summary>
        /// <returns></returns>
        public static Process RunningInstance()
        {
            Process[] Proc;
            Process thisProc = Process.GetCurrentProcess();

            // The match is by process name only, so any other process running an executable of the
            // same name counts, wherever it was started from.
            Proc = Process.GetProcessesByName(thisProc.ProcessName);

            //Check how many total processes have the same name as the current one
            foreach (Process testProc in Proc)
            {
                // The current process is in the list too and is skipped by Id; the first other one
                // found is returned.
                if (testProc.Id != thisProc.Id)
                {
                    return testProc;
                }
            }
            return null;
        }
        /// <summary>
        /// Any exception from soapSec is swallowed and turned into false; true only means
        /// SetSecurety returned without throwing.
        /// </summary>
        public bool SecSetter(string Name, string Description, string Permission, string Url)
        {
            try
            {
                soapSec _oSec = new soapSec();
                _oSec.SetSecurety(Name, Description, Permission, Url);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns false when another instance took over or cancellation was seen, and true after
        /// the full run. Only the instance check is guarded; exceptions from directory creation,
        /// GetUpdate or the downloads reach the caller.
        /// </summary>
        public bool Check(int AppId, string debug, string SourceDir, bool StartApp, string[] _OptParameter)
        {
            // Clearing it makes each run pick a fresh dated backup folder the first time a file is
            // replaced.
            _strUpdatePath = string.Empty;
            try
            {
                // The running-instance test only happens when programs are to be started; any
                // exception while inspecting processes is ignored and the update goes on.
                if (StartApp && CheckInstance())
                {
                    if (!_DontShowDebugLogging)
                    {
                        _OnUpdate("Finish: Find running Instance");
                    }
                    // OnFinish and OnFinishFiles fire for the hand-off case as well, with the file
                    // count unchanged.
                    _OnFinish();
                    return false;
                }
            }
            catch
            {
            }
            //Check ob Destination Directory vorhanden ist.
            if (!_DontShowDebugLogging)
            {
                _OnUpdate("check the destination directory ");
            }
            if (!Directory.Exists(SourceDir))
            {
                // The target folder must exist before IsInsideDirectory resolves paths against it
                // and before files are written into it.
                Directory.CreateDirectory(SourceDir);
            }
            if (!_DontShowDebugLogging)
            {
                _OnUpdate("check proxy");
            }
            // Saved here and put back after the downloads, because the SOAP work changes the
            // default proxy setting.
            IWebProxy webProxy = WebRequest.DefaultWebProxy;

            // The extension is registered before UpService is created below, so the
            // progressDelegate attached next has something feeding it.
            RegisterSOAP.RegisterSoapExtension(typeof(ProgressExtension), 1, PriorityGroup.Low);

            _soapServ = new UpService();
            // ProgressUpdate converts the extension's byte counts into percentages for
            // OnDownloadFile.
            _soapServ.progressDelegate += new ProgressDelegate(ProgressUpdate);
            _soapServ.Url = _UpdateUrl;
            // A new cookie container per run lets cookies set during GetUpdate accompany the later
            // GetFile calls on the same proxy.
            _soapServ.CookieContainer = new CookieContainer();
            if (_UseSmallTimeOut)
            {
                _soapServ.Timeout = 15000;
            }
            else
            {
                _soapServ.Timeout = 60000;
            }
            if (this.cancelAction) return false;

            //Update Daten holen
            cUpdate cUp = _soapServ.GetUpdate(AppId, debug);
            // Ignored patches must go before CheckPlugins and the Run loop read those arrays.
            this.RemoveIgnorePatches(cUp);

            // GetFile calls carry whole files, so they get 200000 ms rather than the short update
            // timeout.
            _soapServ.Timeout = 200000;

            if (this.cancelAction) return false;

            if (!_DontShowDebugLogging)
            {
                _OnUpdate("get plugins");
            }
            // Plugins are installed before the application files are compared and fetched.
            CheckPlugins(cUp, AppId, debug, SourceDir);
            if (this.cancelAction) return false;

            if (!_DontShowDebugLogging)
            {
                _OnUpdate("get files");
            }
            CheckFile(cUp, AppId, debug, SourceDir);
            WebRequest.DefaultWebProxy = webProxy; //Da Der SOAP Service die standart einstellungen überschreibt
            if (this.cancelAction) return false;

            // Run entries start in array order without waiting, each with the caller's extra
            // parameters appended after its own Parameter.
            if (StartApp && cUp.Run != null)
            {
                for (int i = 0; i < cUp.Run.Length; i++)
                {
                    if (this.cancelAction) return false;
                    ShowDebugInfo("Starte Applikation: " + cUp.Run[i].Name);
                    RunProgramm(false, SourceDir, cUp.Run[i], _OptParameter);
                }
            }

            if (!_DontShowDebugLogging)
            {
                _OnUpdate("Finish:");
            }
            _OnFinish();

            return true;
        }

        /// <summary>
        /// For each ignored name, rebuilds the Plugin and Run arrays without every entry of that
        /// name. Example: Plugin [A,B,B,C] with B ignored: j=1 matches, the array becomes [A,B,C],
        /// j drops to 0 and rises to 1, the second B goes, leaving [A,C].
        /// </summary>
        private void RemoveIgnorePatches(cUpdate cUp)
        {
            // Die Methode entfernt Patches, die eventuell als ignoriert markiert wurden
            if (ignoredPatches != null)
            {
                foreach (string toIgnorePatch in ignoredPatches)
                {
                    // The null test sits in the loop condition so a missing array is simply
                    // skipped.
                    for (int j = 0; cUp.Plugin != null && j < cUp.Plugin.Length; j++)
                    {
                        cPlugin plugin = cUp.Plugin[j];
                        if (plugin.Name == toIgnorePatch)
                        {
                            List<cPlugin> list = new List<cPlugin>(cUp.Plugin);
                            list.RemoveAt(j);
                            cUp.Plugin = list.ToArray();
                            // Stepping back keeps j on the element that moved into the removed
                            // slot, so adjacent duplicates are all caught.
                            j--;
                        }
                    }
                    for (int j = 0; cUp.Run != null && j < cUp.Run.Length; j++)
                    {
                        cRun run = cUp.Run[j];
                        if (run.Name == toIgnorePatch)
                        {
                            List<cRun> list = new List<cRun>(cUp.Run);
                            list.RemoveAt(j);
                            cUp.Run = list.ToArray();
                            j--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only non-sending states are reported, so the percentage follows the response. Example:
        /// 250000 of 1000000 bytes gives 25. A TotalSize of 0 yields NaN or infinity under double
        /// division, passed on as is.
        /// </summary>
        void ProgressUpdate(object sender, ProgressEventArgs e)
        {
            if (e.State != ProgressState.sending)
            {
                // Copying into a double first keeps the division in floating point.
                double percent = e.ProcessedSize;
                percent /= e.TotalSize;
                percent *= 100;
                this.ShowDownloadFile(percent, e.TotalSize);
            }
        }

        private void ShowDownloadFile(double progress, double totalSize)
        {
            if (OnDownloadFile != null)
                OnDownloadFile(this, progress, totalSize);
        }

        private void ShowDebugInfo(string p)
        {
            if (OnDebugInfo != null)
                OnDebugInfo(this, p);
        }
        public bool Check(int AppId, string debug, string SourceDir, bool StartApp)
        {
            return Check(AppId, debug, SourceDir, StartApp, new string[] { });
        }
        /// <summary>
        /// Starts the listed programs by default.
        /// </summary>
        public bool Check(int AppId, string debug, string SourceDir)
        {
            return Check(AppId, debug, SourceDir, true, new string[] { });
        }
        /// <summary>
        /// A plugin is installed as soon as one of its IsInstalled tests fails. Types other than
        /// file, dir and reg count as present. Installing downloads the plugin file, runs each of
        /// its Run entries with waiting, then runs the downloaded file itself with the plugin's
        /// Parameter.
        /// </summary>
        private void CheckPlugins(cUpdate cUp, int AppId, string debug, string SourceDir)
        {
            if (cUp.Plugin != null)
            {
                for (int i = 0; i < cUp.Plugin.Length; i++)
                {
                    ShowDebugInfo("CheckPlugins: Name:" + cUp.Plugin[i].Name);

                    bool bInstall = false;
                    // IsInstalled and Run are read here without a null test, so both arrays must
                    // be present on every plugin.
                    for (int j = 0; j < cUp.Plugin[i].IsInstalled.Length; j++)
                    {
                        // A plugin with an empty IsInstalled array is never installed.
                        if (this.cancelAction) return;
                        cIsInstalled _is = cUp.Plugin[i].IsInstalled[j];

                        ShowDebugInfo("CheckPlugins: Pfad:" + _is.Pfad);

                        if (_is.Type.ToLower() == "file")
                        {
                            if (!CheckFilePlugin(_is))
                            {
                                bInstall = true;
                                break;
                            }
                        }
                        else if (_is.Type.ToLower() == "dir")
                        {
                            if (!CheckDirPlugin(_is))
                            {
                                bInstall = true;
                                break;
                            }
                        }
                        else if (_is.Type.ToLower() == "reg")
                        {
                            if (!CheckRegPlugin(_is))
                            {
                                bInstall = true;
                                break;
                            }
                        }
                    }
                    if (bInstall)
                    {
                        ShowDebugInfo("CheckPlugins_Install:" + cUp.Plugin[i].Name);

                        string FileName = Path.GetFileName(cUp.Plugin[i].DownloadPfad);
                        // When DownloadPfad has no file name, nothing is fetched. The Run entries
                        // still run, and the built run below returns at once because its name is
                        // blank.
                        if (!String.IsNullOrEmpty(FileName))
                        {
                            _OnUpdate("Download: " + cUp.Plugin[i].Name);
                            DownloadPluginFile(cUp.Plugin[i].DownloadPfad, SourceDir + "\\" + FileName, AppId, SourceDir);
                        }
                        for (int j = 0; j < cUp.Plugin[i].Run.Length; j++)
                        {
                            RunProgramm(true, SourceDir, cUp.Plugin[i].Run[j], new string[] { });
                        }
                        // The downloaded file is started from SourceDir as a plain file and
                        // awaited, so plugins install one after another.
                        cRun _run = new cRun();
                        _run.Name = FileName;
                        _run.Parameter = cUp.Plugin[i].Parameter;
                        _run.Typ = "File";
                        RunProgramm(true, SourceDir, _run, new string[] { });
                    }
                }
            }

        }
        /// <summary>
        /// Tries each DownloadLocations prefix through the service first, then falls back to a
        /// direct HTTP download into dest.
        /// </summary>
        private void DownloadPluginFile(string Url, string dest, int AppId, string SourceDir)
        {
            bool downloaded = false;
            // dest is built as SourceDir plus backslash plus name, so forward slashes are turned
            // into backslashes and doubled backslashes collapsed.
            dest = dest.Replace("/", @"\");
            dest = dest.Replace(@"\\", @"\");
            // Only URLs beginning with lower-case "http" are tried against the cache prefixes.
            if (Url.StartsWith("http"))
            {
                if (DownloadLocations != null)
                {
                    // Einmal mit den vorhandenen Cache versuchen
                    foreach (string pfadDir in downloadLocations)
                    {
                        if (Url.ToLower().StartsWith(pfadDir.ToLower()))
                        {
                            // Example: Url ".../cache/apps/42/setup/tool.exe" with prefix
                            // ".../cache/" and AppId 42 leaves "apps/42/setup/tool.exe". The first
                            // "42" is at 5, so strRest becomes "/setup/tool.exe", then "/setup/"
                            // and finally "\setup\", passed to GetFile as the debug path.
                            string strPfad = Url.Substring(pfadDir.Length);
                            string strName = Path.GetFileName(strPfad);
                            int pos = strPfad.IndexOf(AppId.ToString());
                            // The AppId text must occur after the first character of the
                            // remainder; IndexOf takes its first occurrence, which can sit inside
                            // a longer number.
                            if (pos > 0)
                            {
                                string strRest = strPfad.Substring(pos + AppId.ToString().Length);
                                strRest = strRest.Replace(strName, "");
                                strRest = strRest.Replace("/", @"\");
                                // The cached copy is stamped with the current time, since no
                                // server timestamp is known here.
                                if (this.DownloadFile(AppId, strRest, strName, dest, DateTime.Now))
                                {
                                    downloaded = true;
                                }
                            }
                        }
                    }
                }
            }
            if (!downloaded)
            {
                // With no cache hit and an empty URL, the plugin file is simply not fetched.
                if (String.IsNullOrEmpty(Url)) return;
                // This first request only reads ContentLength and is closed before WebClient
                // fetches the body.
                WebRequest myRequest = WebRequest.Create(Url);
                WebResponse myResponse = myRequest.GetResponse();
                // Used when the server sends no length; it only serves as the Max value for
                // OnDownload.
                long contentLength = 100000000;
                if (myResponse.ContentLength > 0)
                {
                    contentLength = myResponse.ContentLength;
                }
                myResponse.Close();
                WebClient wc = new WebClient();
                Stream st = wc.OpenRead(Url);
                FileStream fs = File.Create(dest);
                int received = 0;
                // A 2040-byte buffer (8 × 255).
                byte[] myData = new byte[8 * 255];
                int size = 0;
                do
                {
                    size = st.Read(myData, 0, myData.Length);
                    fs.Write(myData, 0, size);
                    received += size;
                    // The last pass reads 0 bytes, writes nothing and reports the same received
                    // count again.
                    this._OnDownload((int)contentLength, received);
                } while (size != 0);
                st.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// Present when the path, after expanding a %variable%, names an existing file.
        /// </summary>
        private bool CheckFilePlugin(cIsInstalled _is)
        {

            string strPfad = this.MakePfad(_is.Pfad);
            if (File.Exists(strPfad))
            {
                ShowDebugInfo("CheckFilePlugin: Pfad: " + _is.Pfad + " : TRUE");
                return true;
            }
            else
            {
                ShowDebugInfo("CheckFilePlugin: Pfad: " + _is.Pfad + " : FALSE");
                return false;
            }
        }
        /// <summary>
        /// Same as CheckFilePlugin, but tests for a directory.
        /// </summary>
        private bool CheckDirPlugin(cIsInstalled _is)
        {
            string strPfad = this.MakePfad(_is.Pfad);
            if (Directory.Exists(strPfad))
            {
                ShowDebugInfo("CheckDirPlugin: Pfad: " + _is.Pfad + " : TRUE");
                return true;
            }
            else
            {
                ShowDebugInfo("CheckDirPlugin: Pfad: " + _is.Pfad + " : FALSE");
                return false;
            }
        }

        /// <summary>
        /// Null becomes 0, and any text Int64.TryParse rejects also gives 0. Example: a registry
        /// DWORD 5 turns into "5" and then 5, while "12abc" gives 0.
        /// </summary>
        public long GetLong(object o)
        {
            long l = 0;
            if (o == null) o = "0";
            if (Int64.TryParse(o.ToString(), out l))
                return l;
            else
                return 0;
        }

        /// <summary>
        /// Pfad is HIVE\subkey with an optional #{name&gt;n}, #{name&lt;n} or #{name&lt;&gt;n}
        /// suffix. Example: "HKEY_LOCAL_MACHINE\SOFTWARE\X#{Version&gt;3}" opens SOFTWARE\X; a
        /// Version of 5 gives 5 &gt; 3, so the plugin counts as present. A false result means
        /// install.
        /// </summary>
        private bool CheckRegPlugin(cIsInstalled _is)
        {
            Microsoft.Win32.RegistryKey rkKey = null;
            try
            {

                // A path without a backslash gives -1 here, Substring throws, and the catch turns
                // that into false.
                int i = _is.Pfad.IndexOf(@"\");
                string key = _is.Pfad.Substring(0, i);
                string val = _is.Pfad.Substring(i + 1);
                string strRule = string.Empty;
                if (val.Contains("#{"))
                {
                    strRule = val.Substring(val.IndexOf("#{"));
                    val = val.Substring(0, val.IndexOf("#{"));
                }

                // Hive names are compared upper-cased; an unknown hive leaves rkKey null and the
                // method returns false.
                if (key.ToUpper() == "HKEY_CURRENT_USER")
                {
                    rkKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(val);
                }
                else if (key.ToUpper() == "HKEY_LOCAL_MACHINE")
                {
                    rkKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(val);
                }
                else if (key.ToUpper() == "HKEY_USERS")
                {
                    rkKey = Microsoft.Win32.Registry.Users.OpenSubKey(val);
                }
                else if (key.ToUpper() == "HKEY_CURRENT_CONFIG")
                {
                    rkKey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(val);
                }
                else if (key.ToUpper() == "HKEY_CLASSES_ROOT")
                {
                    rkKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(val);
                }

                if (rkKey != null)
                {
                    if (!string.IsNullOrEmpty(strRule))
                    {
                        // The ">" form is tried first, then "<", then "<>". Neither of the first
                        // two patterns can match "#{V<>3}", so each rule reaches its own branch.
                        if (Regex.IsMatch(strRule, @"\#\{(\w+)>(\d+)}"))
                        {
                            Match matchReg = Regex.Match(strRule, @"\#\{(\w+)>(\d+)}");
                            if (matchReg.Success)
                            {
                                // A missing value reads as the default 0 before the comparison.
                                long vInfo = GetLong(rkKey.GetValue(matchReg.Groups[1].Value, 0));
                                return vInfo > GetLong(matchReg.Groups[2].Value);
                            }
                        }
                        else if (Regex.IsMatch(strRule, @"\#\{(\w+)<(\d+)}"))
                        {
                            Match matchReg = Regex.Match(strRule, @"\#\{(\w+)<(\d+)}");
                            if (matchReg.Success)
                            {
                                long vInfo = GetLong(rkKey.GetValue(matchReg.Groups[1].Value, 0));
                                return vInfo < GetLong(matchReg.Groups[2].Value);
                            }
                        }
                        else if (Regex.IsMatch(strRule, @"\#\{(\w+)<>(\d+)}"))
                        {
                            Match matchReg = Regex.Match(strRule, @"\#\{(\w+)<>(\d+)}");
                            if (matchReg.Success)
                            {
                                long vInfo = GetLong(rkKey.GetValue(matchReg.Groups[1].Value, 0));
                                return vInfo != GetLong(matchReg.Groups[2].Value);
                            }
                        }
                    }
                    // An existing key with no rule, or a rule in none of the three forms, counts
                    // as installed.
                    return true;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // The key is closed on every exit, including after a caught exception.
                if (rkKey != null)
                    rkKey.Close();
            }
            return false;

        }
        /// <summary>
        /// Expands %...% in a path. The greedy pattern spans from the first to the last %, so
        /// "%A%\%B%" captures "A%\%B", and ExpandEnvironmentVariables on "%A%\%B%" still expands
        /// both. "system32" alone maps to the system folder. Unknown variables stay as written.
        /// </summary>
        private string MakePfad(string Pfad)
        {
            string strLog = "MakePfad: From: " + Pfad + " To: ";
            Regex regex = new Regex("%(.*)%", RegexOptions.Singleline);
            Match matchP = regex.Match(Pfad);
            if (matchP.Success)
            {
                string strV = matchP.Groups[1].Value;
                if (strV.ToLower() == "system32")
                {
                    string strF = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    Pfad = Pfad.Replace("%" + strV + "%", strF);
                }
                else
                {
                    string strF = Environment.ExpandEnvironmentVariables("%" + strV + "%");
                    Pfad = Pfad.Replace("%" + strV + "%", strF);
                }
            }
            ShowDebugInfo(strLog + Pfad);
            return Pfad;
        }
        public void AddNotToDownload(string strFile)
        {
            if (_htNotToDownload == null) _htNotToDownload = new Hashtable();
            // Lower-cased to match CheckFile's lookup. Hashtable.Add throws if the same name,
            // ignoring case, is added twice.
            _htNotToDownload.Add(strFile.ToLower(), null);
        }

        private bool IsIgnoreFile(string fileName)
        {
            if (IgnoreFiles != null)
            {
                foreach (string file in IgnoreFiles)
                {
                    if (String.Equals(file, fileName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// For each file not skipped: a missing local file is fetched; an existing one is fetched
        /// when its MD5 differs or, with equal MD5, when its timestamp differs from the server's.
        /// The first failed download stops the remaining files. Cancellation returns without the
        /// closing OnDownload(0, 0).
        /// </summary>
        private void CheckFile(cUpdate cUp, int AppId, string debug, string SourceDir)
        {
            if (cUp.Files != null)
            {
                for (int i = 0; i < cUp.Files.Length; i++)
                {
                    if (this.cancelAction) return;
                    /// Zu ignorierende Dateien auslassen
                    if (_htNotToDownload != null && _htNotToDownload.ContainsKey(cUp.Files[i].Name.ToLower()))
                    {
                        continue;
                    }
                    /// Vom User angebene ignorierenende Dateien auslassen
                    if(IsIgnoreFile(cUp.Files[i].Name))
                    {
                        continue;
                    }
                    /// Nur Dateien innerhalb des Zielverzeichnisses zulassen
                    if (!IsInsideDirectory(SourceDir, SourceDir + "\\" + cUp.Files[i].Name))
                    {
                        ShowDebugInfo("CheckFile: Pfad außerhalb des Zielverzeichnisses: " + cUp.Files[i].Name);
                        continue;
                    }

                    // Skipped files report nothing, so Pos can jump. Pos is zero-based and never
                    // reaches Max.
                    this._OnDownload(cUp.Files.Length, i);

                    if (File.Exists(SourceDir + "\\" + cUp.Files[i].Name))
                    {
                        string MD5HASH = GetFileHash(SourceDir + "\\" + cUp.Files[i].Name);
                        // GetFileHash gives upper-case hex without dashes, and the comparison is
                        // case-sensitive, so the server's MD5HASH must use the same form.
                        if (MD5HASH != cUp.Files[i].MD5HASH)
                        {
                            _OnUpdate("Update file:" + cUp.Files[i].Name);
                            if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + "\\" + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
                                break;
                            if (this.cancelAction) return;
                        }
                        else
                        {
                            DateTime dtWrite = this.GetFileLastWriteTime(SourceDir + "\\" + cUp.Files[i].Name);
                            if (CheckDateTime(dtWrite, cUp.Files[i].LastWriteTime))
                            {
                                _OnUpdate("Update:" + cUp.Files[i].Name);
                                if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + "\\" + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
                                    break;
                                if (this.cancelAction) return;
                            }
                        }
                    }
                    else
                    {
                        _OnUpdate(cUp.Files[i].Name);
                        if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + "\\" + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
                            break;
                    }
                }
            }
            // Resets any progress display after the loop ends normally or breaks on a failure.
            this._OnDownload(0, 0);
        }

        /// <summary>
        /// Both paths are made absolute before comparing. A separator is appended to the base so
        /// "C:\AppX\f" does not count as inside "C:\App". Example: "C:\App\..\Other\x.dll" resolves
        /// to "C:\Other\x.dll" and gives false. GetFullPath failures also give false.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the two times differ, which CheckFile treats as a reason to download.
        /// With the SOFTWARE\Wine key present, times are compared through ToString, at whole-second
        /// precision in the current culture's format. Otherwise the tick values must match exactly.
        /// </summary>
        private bool CheckDateTime(DateTime dtWrite1, DateTime dtWrite2)
        {
            Microsoft.Win32.RegistryKey rkAr = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wine");
            if (rkAr != null)
            {
                rkAr.Close();
                return dtWrite1.ToString() != dtWrite2.ToString();
            }
            return dtWrite1 != dtWrite2;
        }

        /// <summary>
        /// With the same registry key present, the creation time is read instead.
        /// SetFileLastWriteTime writes both times in that case, so a value written and later read
        /// back agrees.
        /// </summary>
        private DateTime GetFileLastWriteTime(string FileName)
        {
            Microsoft.Win32.RegistryKey rkAr = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wine");
            if (rkAr != null)
            {
                rkAr.Close();
                return File.GetCreationTime(FileName);
            }
            return File.GetLastWriteTime(FileName);
        }
        private void SetFileLastWriteTime(string FileName, DateTime LastWriteTime)
        {
            Microsoft.Win32.RegistryKey rkAr = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wine");
            if (rkAr != null)
            {
                rkAr.Close();
                File.SetCreationTime(FileName, LastWriteTime);
                File.SetLastWriteTime(FileName, LastWriteTime);
            }
            else
            {
                File.SetLastWriteTime(FileName, LastWriteTime);
            }

        }

        /// <summary>
        /// Makes at most two attempts. DecodeZipAndSave result 1 ends with true; 0 tries once more
        /// and then gives false; 99 gives up at once. Example: 0 then 0 moves iCount 0, 1, 2 and
        /// returns false. Exceptions from GetFile reach CheckFile's caller.
        /// </summary>
        private bool DownloadFile(int AppId, string DebugPfad, string FileName, string DestFile, DateTime LastWriteTime)
        {
            bool bStatus = false;
            int iCount = 0;
            while (!bStatus && iCount < 2)
            {
                if (this.cancelAction) return false;
                byte[] bData = _soapServ.GetFile(AppId, DebugPfad, FileName);
                if (this.cancelAction) return false;
                switch (DecodeZipAndSave(bData, DestFile, LastWriteTime))
                {
                    case 1:
                        bStatus = true;
                        iCount = 0;
                        break;
                    case 0:
                        bStatus = false;
                        break;
                    case 99:
                        return false;
                }
                iCount++;
            }
            return bStatus;
        }
        /// <summary>
        /// Returns 1 when the file was written, 0 when any step threw (message sent to
        /// OnDebugInfo), and 99 when an existing file could not be moved or deleted and no retry
        /// was chosen.
        /// </summary>
        private int DecodeZipAndSave(byte[] bData, string FileName, DateTime LastWriteTime)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    while (true)
                    {
                        try
                        {
                            if (_MakeCopyOfUpdatesFiles)
                            {
                                if (_strUpdatePath == null || _strUpdatePath.Length == 0)
                                {
                                    // The backup folder sits beside the first replaced file and is
                                    // named by the current date as yyMMdd. If that exists, 01, 02
                                    // and so on are appended until a free name is found.
                                    _strUpdatePath = Path.GetDirectoryName(FileName) + "\\" + DateTime.Now.ToString("yyMMdd");
                                    if (Directory.Exists(_strUpdatePath))
                                    {
                                        int i = 1;
                                        while (Directory.Exists(_strUpdatePath + i.ToString("00")))
                                        {
                                            i++;
                                        }
                                        _strUpdatePath += i.ToString("00");
                                    }
                                    Directory.CreateDirectory(_strUpdatePath);
                                    this.OnCreateSubDir(_strUpdatePath);
                                }

                                // Backups are stored flat by file name, and an earlier backup of
                                // the same name is deleted first.
                                string strTargetFile = _strUpdatePath + "\\" + Path.GetFileName(FileName);
                                if (File.Exists(strTargetFile))
                                    File.Delete(strTargetFile);
                                File.Move(FileName, strTargetFile);
                            }
                            else
                            {
                                File.Delete(FileName);
                            }
                            break;
                        }
                        catch
                        {
                            // With _bNoGui set, the MessageBox is never shown and the first
                            // failure returns 99. Otherwise Retry loops back to try the move or
                            // delete again.
                            if (_bNoGui || MessageBox.Show("Die Datei " + FileName + " kann nicht aktualisiert werden.\r\nBitte beenden Sie die Anwendung.", "", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                            {
                                return 99;
                            }
                        }
                    }
                }
                // bData must be gzip data. A bad stream throws into the outer catch, giving 0,
                // after the old file has already been removed.
                MemoryStream ms = new MemoryStream(bData);
                GZipInputStream gzipInput = new GZipInputStream(ms);
                int size;
                byte[] data = new byte[8192];
                try
                {
                    // Failure to create the folder is ignored here; OpenWrite below would then
                    // throw and the result is 0.
                    string dirName = Path.GetDirectoryName(FileName);
                    if (!Directory.Exists(dirName))
                    {
                        Directory.CreateDirectory(dirName);
                    }
                }
                catch { }
                // The old file was moved or deleted above, so OpenWrite starts from an empty file.
                FileStream fs = File.OpenWrite(FileName);
                try
                {
                    while ((size = gzipInput.Read(data, 0, data.Length)) != 0)
                    {
                        fs.Write(data, 0, size);
                    }
                }
                finally
                {
                    fs.Close();
                }

                gzipInput.Close();
                // Stamping the server's time lets CheckDateTime see the file as current on the
                // next run.
                SetFileLastWriteTime(FileName, LastWriteTime);
                this._UpdateFiles++;

                return 1;
            }
            catch (Exception e)
            {
                ShowDebugInfo(e.Message + "\r\n" + e.StackTrace);
            }
            return 0;
        }
        /// <summary>
        /// Returns 32 upper-case hex digits: BitConverter gives "A1-B2-..." and the dashes are
        /// removed.
        /// </summary>
        private string GetFileHash(string FileName)
        {
            FileStream fs = File.OpenRead(FileName);
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(fs);
            fs.Close();

            return BitConverter.ToString(hash).Replace("-", "");
        }


        #region Raising the Events
        /// <summary>
        /// Raising the EventUpdate
        /// </summary>
        /// <param name="Message">Meldung Interner Zustand</param>
        public void _OnUpdate(string Message)
        {
            // Like every raiser here, a missing subscriber is skipped, so events are optional.
            if (OnUpdate != null)
            {
                OnUpdate(this, Message);
            }
        }
        /// <summary>
        /// Raising the EventDownload
        /// </summary>
        /// <param name="Max">Maximale Anzahl von Download Dateien</param>
        /// <param name="Pos">Aktuelle Position in den Download Dateien</param>
        public void _OnDownload(int Max, int Pos)
        {
            if (OnDownload != null)
            {
                OnDownload(this, Max, Pos);
            }
        }
        /// <summary>
        /// Raising the EventFinish
        /// </summary>
        public void _OnFinish()
        {
            if (OnFinish != null)
            {
                OnFinish(this);
            }
            this._OnFinishFiles();
        }
        /// <summary>
        /// Raising the EventFinishFiles
        /// </summary>
        public void _OnFinishFiles()
        {
            if (OnFinishFiles != null)
                OnFinishFiles(this, _UpdateFiles);
        }
        #endregion


        /// <summary>
        /// Builds the path from _run.Pfad, or from SourceDir when Pfad is empty, plus the name.
        /// Type "file" starts an existing file through the shell and may wait for it. Type
        /// "assembly" runs its entry point inside this process. Other types and missing files are
        /// skipped; exceptions only go to OnDebugInfo.
        /// </summary>
        private void RunProgramm(bool Wait, string SourceDir, cRun _run, string[] strParam)
        {
            try
            {
                ShowDebugInfo("RunProgramm: Wait:" + Wait.ToString() + " SourceDir: " + SourceDir + " _run:" + _run.Name);
                if (_run.Name.Trim() == "")
                {
                    return;
                }
                String strPfad = "";
                if (_run.Pfad == null || _run.Pfad == "")
                {
                    strPfad = SourceDir + "\\";
                }
                else
                {
                    strPfad = _run.Pfad + "\\";
                }
                strPfad += _run.Name;
                if (_run.Typ.ToLower() == "file")
                {
                    if (File.Exists(strPfad))
                    {
                        // Example: Parameter "-a" with strParam ["x","y"] gives "-a x y". An empty
                        // Parameter gives " x y", which is trimmed to "x y".
                        ProcessStartInfo startInfo = new ProcessStartInfo(strPfad, _run.Parameter);
                        if (strParam != null)
                        {
                            if (strParam.Length > 0)
                            {
                                startInfo.Arguments += " " + String.Join(" ", strParam);
                                startInfo.Arguments = startInfo.Arguments.Trim();
                            }
                        }
                        Debug.WriteLine("Start mit: '" + startInfo.Arguments + "'");
                        startInfo.UseShellExecute = true;
                        startInfo.ErrorDialog = false;
                        startInfo.WindowStyle = ProcessWindowStyle.Normal;
                        // The program runs with SourceDir as working directory even when _run.Pfad
                        // points elsewhere.
                        startInfo.WorkingDirectory = SourceDir;
                        Process p = Process.Start(startInfo);

                        // MainWindowsHandle move to front
                        SetForegroundWindow(p.MainWindowHandle);

                        if (Wait)
                        {
                            p.WaitForExit();
                        }
                    }
                }
                else if (_run.Typ.ToLower() == "assembly")
                {
                    // The entry point runs on the calling thread and blocks Check until it
                    // returns.
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(strPfad);
                    object[] parameters = new object[1];
                    if (_run.Parameter != "")
                    {
                        parameters[0] = new string[] { _run.Parameter };
                    }
                    else
                    {
                        parameters[0] = null;
                    }
                    // A parameterless Main is called with no arguments. Otherwise it receives a
                    // one-element array holding Parameter, or null when Parameter is empty.
                    assembly.EntryPoint.Invoke(null, assembly.EntryPoint.GetParameters().Length == 0 ? null : parameters);
                }
            }
            catch (Exception ex)
            {
                ShowDebugInfo(ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Raises OnUpdateDirCreated with the new backup folder path.
        /// </summary>
        private void OnCreateSubDir(string strText)
        {
            if (OnUpdateDirCreated != null)
                OnUpdateDirCreated(this, strText);
        }
        #region Upload

        public bool UploadFile(string strAppId, string CustId, string strFilename, bool ShadowCopy)
        {
            string[] strFiles = new string[] { strFilename };
            return this.UploadFile(strAppId, CustId, strFiles, ShadowCopy);
        }

        /// <summary>
        /// The temporary zip is deleted in finally whether TransferFile returns or throws;
        /// exceptions from either step reach the caller.
        /// </summary>
        public bool UploadFile(string strAppId, string CustId, string[] strFiles, bool ShadowCopy)
        {
            bool Result = false;
            string strDBPacked = PackFile(strFiles, ShadowCopy);
            try
            {
                Result = TransferFile(strAppId, CustId, strDBPacked);
            }
            finally
            {
                File.Delete(strDBPacked);
            }
            return Result;
        }
        /// <summary>
        /// Funktion die Irgend eine Datei in packt .
        /// </summary>
        /// <param name="strFiles">Dateien die gepackt werden</param>
        private string PackFile(string[] strFiles, bool bShadowCopy)
        {
            // Writes all files into one new temporary zip at compression level 9, each entry named
            // by file name only, and returns the zip's path for the caller to delete.
            string strTemp = string.Empty;
            string strZipFile = Path.GetTempFileName();
            ZipOutputStream zipoutputstream = new ZipOutputStream(File.Create(strZipFile));
            zipoutputstream.SetLevel(9);  //0 - store only to 9 - means best compression.

            if (bShadowCopy)
            {
                strTemp = Path.GetTempFileName();
            }

            for (int i = 0; i < strFiles.Length; i++)
            {
                // With bShadowCopy, each source is first copied over a single temp file and read
                // from there; that copy is deleted after its entry is written.
                if (bShadowCopy)
                {
                    File.Copy(strFiles[i], strTemp, true);
                }
                else
                {
                    strTemp = strFiles[i];
                }
                ZipEntry entry = new ZipEntry(Path.GetFileName(strFiles[i]));

                BinaryReader FileReader = new BinaryReader(File.Open(strTemp, FileMode.Open));
                zipoutputstream.PutNextEntry(entry);
                byte[] _Buffer;
                do
                {
                    // Reads 102400 bytes at a time; ReadBytes returns an empty array at end of
                    // file, which ends the loop.
                    _Buffer = FileReader.ReadBytes(1024 * 100);
                    if (_Buffer.Length > 0)
                    {
                        zipoutputstream.Write(_Buffer, 0, _Buffer.Length);
                    }
                } while (_Buffer.Length > 0); //letzter Datablock ist 0
                FileReader.Close();
                if (bShadowCopy)
                {
                    File.Delete(strTemp);
                }
            }
            zipoutputstream.Close();
            return strZipFile;
        }
        /// <summary>
        /// Transferiert eine Komprimierte Datenbank Datei zu Server.
        /// </summary>
        /// <param name="strDBPacked">Voller Name der Datei</param>
        private bool TransferFile(string strApp, string strCust, string strDBPacked)
        {

            // registered before the proxy type is first used, or no later Check reports its progress
            RegisterSOAP.RegisterSoapExtension(typeof(ProgressExtension), 1, PriorityGroup.Low);
            UpService upserv = new UpService();
            // Upload uses its own proxy on the main URL plus "/Main.asmx", without the timeouts or
            // progress hook that Check sets up.
            upserv.Url = _UpdateUrl + "/Main.asmx";
            upserv.CookieContainer = new CookieContainer();

            // UploadFile passes the application id first, but UploadStart receives the customer id
            // first.
            upserv.UploadStart(strCust, strApp);

            BinaryReader FileReader = new BinaryReader(File.Open(strDBPacked, FileMode.Open));
            try
            {
                byte[] _Buffer;
                int Versuch;
                double dBytesLength;
                int i = 0;
                // Chunks are numbered from 0 in send order, and i only advances after the service
                // accepts a chunk, so a retried chunk keeps its number.
                do
                {
                    _Buffer = FileReader.ReadBytes(1024 * 100);
                    // Each chunk gets 10 attempts. Success sets -1 to leave the retry loop; 10
                    // failures run Versuch down to 0, which aborts the whole upload.
                    Versuch = 10;
                    if (_Buffer.Length > 0)
                    {
                        do
                        {
                            try
                            {
                                upserv.UploadData(i, _Buffer);
                                i++;
                                if (OnUploadFile != null)
                                {
                                    // Example: after 204800 of 512000 bytes, 204800 × 100 / 512000
                                    // gives 40 percent.
                                    dBytesLength = FileReader.BaseStream.Position * 100;
                                    dBytesLength = dBytesLength / FileReader.BaseStream.Length;
                                    OnUploadFile(this, dBytesLength);
                                }
                                Versuch = -1;
                            }
                            catch (Exception e)
                            {
                                ShowDebugInfo("UploadError: " + e.Message + "\r\nVerbleibende Versuche " + Versuch);
                                Versuch--;
                            }
                        } while (Versuch > 0);
                        if (Versuch == 0)
                        {
                            throw new Exception("Upload Error: Datei konnte nicht gesendet werden!");
                        }
                    }
                } while (_Buffer.Length > 0); //letzter Datablock ist 0
                // UploadEnd is only called after the last non-empty chunk has been accepted.
                upserv.UploadEnd();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (FileReader != null)
                    FileReader.Close();
            }
        }

        #endregion
        private void AddSSLSecurity()
        {
        }
    }
}
