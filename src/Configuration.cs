/*
 * Keeps one shared settings object that merges three sources: user settings loaded from a
 * config.conf file of key=value lines, server values fetched as JSON from the capabilities
 * service, and built-in defaults. Instance builds the object once. The constructor sets up the
 * working folders and the OCR data set, then queues a renew on multiThreadQueue. The renew fills a
 * CapabilityRequest, writes server values into a second dictionary, sets feature flags and lists,
 * raises ConfigurationRefreshed and queues the OCR trained-data download. A read checks the user
 * dictionary, then the server dictionary, then the built-in defaults, and both dictionaries share
 * the static LockInit lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EasyPDF.Helpers;
using EasyPDF.Helpers.RedistributableChecker;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.Licensing;

namespace EasyPDF
{
    /// <summary>
    /// Implements INotifyPropertyChanged so bound UI refreshes when the renew or the OCR download
    /// changes a property.
    /// </summary>
    public class Configuration : INotifyPropertyChanged
    {
       
        /// <summary>
        /// License key registered by InitialiseLicense when no key is passed in.
        /// </summary>
        private const string _sfDefaultLicenseKey = "YOUR_SYNCFUSION_LICENSE_KEY";

        /// <summary>
        /// Version paired with the default key. A server Syncfusion key is only registered when its
        /// version compares greater than this one, so a server version equal to this is ignored.
        /// </summary>
        private const string _sfDefaultLicenseKeyVersion = "29.1.1";
        /// <summary>
        /// Four-part assembly version string, used by UpdateAvailable as the current version when
        /// no parseable UI version is set.
        /// </summary>
        public static readonly string CurrentDLLVersion =
            typeof(Configuration).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Folder of this assembly, taken from its CodeBase URI and turned into a local path.
        /// CurrentAssemblyFolder computes the same path.
        /// </summary>
        public static readonly String DLLPath =
            Path.GetDirectoryName(new Uri(typeof(Configuration).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// Folder for the 32-bit OCR binaries, below the assembly folder. The static initializer
        /// calls CurrentAssemblyFolder, which fills _asmpath on first use.
        /// </summary>
        public static string OcrBinariesPath32 = CurrentAssemblyFolder +
                                                 "\\Tessbins\\x86\\";

        /// <summary>
        /// Folder for the 64-bit OCR binaries, built the same way as the 32-bit path.
        /// </summary>
        public static string OcrBinariesPath64 = CurrentAssemblyFolder +
                                                 "\\Tessbins\\x64\\";

        /// <summary>
        /// OCR engine major version. RenewCapabilities sets it to 3 or 4 from the server's
        /// TesseractVersion and resets _ocrenabled when the major version changes.
        /// </summary>
        public static int OcrVersion = 4;

        /// <summary>
        /// Set by RenewCapabilities to true when the server expiry date lies before today, and
        /// false otherwise.
        /// </summary>
        public static bool LicenseExpired { get; internal set; } = false;

        /// <summary>
        /// Set from the server's MarkExpired value. A reply that leaves it out counts as "yes", so
        /// it becomes true.
        /// </summary>
        internal static bool MarkExpired = false;

        /// <summary>
        /// The single instance, created under _instancelock by Instance.
        /// </summary>
        private static Configuration _instance;
        /// <summary>
        /// Makes the constructor body run only once, even if a second instance is constructed.
        /// </summary>
        private static bool _isInitialised;

        /// <summary>
        /// Set to true at the end of each renew that reaches the end. The LicenseKey setter clears
        /// it so the next EnsureRenewed renews again.
        /// </summary>
        private static bool _isRenewed;

        /// <summary>
        /// Set at the start of RenewCapabilities and cleared at its end or on a non-JSON reply.
        /// EnsureRenewed polls it.
        /// </summary>
        private static bool _isRenewInProgress;

        /// <summary>
        /// Set before registration is tried and reset on failure, so the next access to Instance
        /// tries again.
        /// </summary>
        private static bool _syncfusionLicenseInitialised = false;
        /// <summary>
        /// Only EnsureRenewed assigns this. Renews started through RenewCapabilitiesInQueue are not
        /// tracked here.
        /// </summary>
        private Task _renewtask;
        /// <summary>
        /// Queue that runs the renew work and afterwards the OCR download. RenewCapabilitiesInQueue
        /// recreates it when it is null or completed.
        /// </summary>
        public EasyPDF.Helpers.MultiThreadQueue multiThreadQueue;

        /// <summary>
        /// Raised at the end of every renew that runs to completion, including one whose reply was
        /// empty or failed.
        /// </summary>
        public event EventHandler ConfigurationRefreshed;

        /// <summary>
        /// True only while the tracked renew task exists and has not completed, been cancelled or
        /// faulted.
        /// </summary>
        private bool ShallIWaitForRenewToComplete
        {
            get
            {
                if (_renewtask == null)
                    return false;

                if (_renewtask.IsCompleted || _renewtask.IsCanceled || _renewtask.IsFaulted)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Blocks until one renew has completed. RenewCapabilities sets _isRenewInProgress first
        /// and clears it at the end or when the reply is not JSON, so a renew already queued by
        /// the constructor is waited for rather than started a second time. The method returns
        /// true, or throws the error of a renew it started itself.
        /// </summary>
        internal bool EnsureRenewed()
        {
            if (!_isRenewed)
            {
                //maybe the very first API call was not completed yet
                while (_isRenewInProgress)
                {
                    // Only the task started by EnsureRenewed can be waited on. A renew running on
                    // the queue leaves _renewtask null, so the loop keeps re-checking the flag
                    // until that renew clears it.
                    if (_renewtask != null && !_renewtask.IsCompleted &&
                        !_renewtask.IsCanceled && !_renewtask.IsFaulted)
                        _renewtask.Wait();
                }
                // The waited renew may have ended without marking success, for example on a
                // non-JSON reply, so success is checked again before a new renew is started.
                if (!_isRenewed)
                {
                    _renewtask = RenewCapabilities();
                    _renewtask.Wait();
                }
            }
            return true;
        }

        /// <summary>
        /// Fetches OCR trained data for the current OCRDataSet unless OCR is already enabled, and
        /// then sets _ocrenabled from whether any .traineddata file is in OcrDataPath. It throws
        /// EasyPDFException with code 1 when none of the listed C++ redistributables is installed.
        /// </summary>
        internal async Task DownloadOcr()
        {
            // Waits up to 20 seconds for an earlier download to signal. On timeout the method
            // still goes on.
            if (_ocrDownloadEventSlim != null)
                _ocrDownloadEventSlim.Wait(20000);

            if (!(_ocrenabled ?? false))
            {
                // Releases any OCREnabled getter blocked on the old event before a new event
                // replaces it.
                if (_ocrDownloadEventSlim != null)
                    _ocrDownloadEventSlim?.Set();

                // Any one of the six redistributable variants, 32-bit or 64-bit, is enough to go
                // ahead.
                if (RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015to2019x64) ||
                RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015to2019x86) ||
                RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015x64) ||
                RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015x86) ||
                RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2017x64) ||
                RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2017x86))
                {
                    // A new unsignalled event. OCREnabled getters wait on it for up to 5 seconds
                    // until the finally block signals it.
                    _ocrDownloadEventSlim = new ManualResetEventSlim();

                    
                    // OcrDataPath is normally set by the OCRDataSet setter. If it is still empty
                    // after the folders are re-initialised, the system temp path is used.
                    if (string.IsNullOrWhiteSpace(OcrDataPath))
                    {
                        InitialiseFolders();
                        if (string.IsNullOrWhiteSpace(OcrDataPath))
                            OcrDataPath = Path.GetTempPath();
                    }

                    try
                    {
                        // Downloads the data set named by OCRDataSet, such as "best", into
                        // OcrDataPath.
                        await CommunicationService.downloadTrainedDataAsync(OcrDataPath, OCRDataSet)
                            .ConfigureAwait(false);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        //we don't have write access here. so use the local appdatafolder
                        OcrDataPath = appLocalDataFolder;

                        try
                        {
                            await CommunicationService.downloadTrainedDataAsync(OcrDataPath, OCRDataSet)
                                .ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            //not much we can do here
                            _ocrenabled = null;
                            NotifyPropertyChanged("OCREnabled");
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        // Same as above: finally replaces the null with true or false before the
                        // exception leaves the method.
                        _ocrenabled = null;
                        NotifyPropertyChanged("OCREnabled");
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            // The outcome depends only on files on disk. Data left from an earlier
                            // download still enables OCR even when this download failed.
                            var d = new DirectoryInfo(OcrDataPath);
                            var oFiles = d.GetFiles("*.traineddata");
                            // No trained data files found means OCR is off. A missing or
                            // unreadable folder ends in the catch and also gives false.
                            if (oFiles.Length==0)
                                _ocrenabled = false;
                            else
                                _ocrenabled = true;
                        }
                        catch
                        {
                            _ocrenabled = false;
                        }

                        // Signals waiters only after _ocrenabled holds its final value, so an
                        // OCREnabled getter never reads the interim state.
                        _ocrDownloadEventSlim?.Set();
                        //we do want to inform the UI here
                        NotifyPropertyChanged("OCREnabled");
                    }
                }
                else
                    throw new EasyPDFException(1,
                        "Visual Studio C++ redistributable is missing.");
            }
        }

        /// <summary>
        /// Returns the user value for the key, or the server or built-in default when the user
        /// value is missing or null. For an unknown key this yields an empty string, for example
        /// getConfiguration("nokey") returns "".
        /// </summary>
        public string getConfiguration(string key)
        {
            // Loads config.conf on first use, so the user dictionary exists before the lock below
            // is taken.
            initConfig();

            // Renew writes settings on the queue worker while callers read and write them.
            lock (LockInit)
            {
                try
                {
                    string retvalue = null;

                    if (userConfigState.ContainsKey(key))
                    {
                        retvalue = userConfigState[key];
                    }

                    if (retvalue == null)
                    {
                        retvalue = this.getDefaultValue(key);

                        // The defaults for these two keys are generated anew on every call
                        // (today's date, a new GUID). They are stored here so that later reads
                        // return the same value and flush can write it out.
                        if (key == firstrun || key == uniqIdentifier)
                            userConfigState[key] = retvalue;
                    }

                    if (retvalue == null)
                    {
                        // Reached only if getDefaultValue returned null. The catch below turns
                        // this into the default value again.
                        throw new EasyPDFException(31, "Key: " + key + " does not exist");
                    }

                    return retvalue;
                }
                catch (Exception ex)
                {
                    // Any failure still stores the generated first-run date or identifier, so that
                    // later reads stay stable.
                    if (key == firstrun || key == uniqIdentifier)
                        userConfigState[key] = getDefaultValue(key);
                    return getDefaultValue(key);
                }
            }
        }

        /// <summary>
        /// A null value removes an existing key. For a key not yet present, null is added as an
        /// entry, and getConfiguration treats that entry like a missing one and falls back to the
        /// default.
        /// </summary>
        public void setConfigurations(string key, string value)
        {
            initConfig();

            lock (LockInit)
            {
                if (userConfigState.ContainsKey(key))
                {
                    if (value == null)
                    {
                        userConfigState.Remove(key);
                        return;
                    }

                    userConfigState[key] = value;
                }
                else
                    userConfigState.Add(key, value);
            }
        }

        /// <summary>
        /// The float goes through ToString, which follows the current culture. An int such as 4
        /// also binds to this overload by implicit conversion and is stored as "4".
        /// </summary>
        public void setConfigurations(string key, float value)
        {
            setConfigurations(key, value.ToString());
        }

        /// <summary>
        /// A bool is stored as "True" or "False". bool.TryParse reads either back regardless of
        /// case.
        /// </summary>
        public void setConfigurations(string key, bool value)
        {
            setConfigurations(key, value.ToString());
        }
        
        /// <summary>
        /// Writes to the server dictionary. getDefaultValue consults it before the built-in
        /// defaults, so these values act as defaults that user settings override. They are never
        /// written to config.conf.
        /// </summary>
        private void setSetServerConfigurations(string key, string value)
        {
            // The dictionary is created on demand, checked once outside and once inside the lock,
            // so a renew can write before initConfig ever ran.
            if (serversideConfigState == null)
            {
                lock (LockInit)
                {
                    if (serversideConfigState == null)
                        serversideConfigState = new Dictionary<string, string>();
                }
            }

            lock (LockInit)
            {
                if (serversideConfigState.ContainsKey(key))
                {
                    serversideConfigState[key] = value;
                }
                else
                    serversideConfigState.Add(key, value);
            }
        }

        /// <summary>
        /// Margin values parsed as int by the renew land here, so 15 becomes "15".
        /// </summary>
        private void setSetServerConfigurations(string key, float value)
        {
            setSetServerConfigurations(key, value.ToString());
        }

        private void setSetServerConfigurations(string key, bool value)
        {
            setSetServerConfigurations(key, value.ToString());
        }


        /// <summary>
        /// Computes the assembly folder once and caches it in _asmpath. Several threads racing here
        /// would all compute the same path.
        /// </summary>
        internal static string CurrentAssemblyFolder
        {
            get
            {
                if (_asmpath == null)
                {
                    _asmpath = Path.GetDirectoryName(new Uri(typeof(Configuration).Assembly.CodeBase).LocalPath);
                }

                return _asmpath;
            }
        }

        /// <summary>
        /// Set to true by InitialiseFolders only when it created the application temp folder
        /// itself. The finalizer then deletes that folder.
        /// </summary>
        public bool ClearTempOnExit{get;set;}

        /// <summary>
        /// Reads the stored key, or the default from the server value, the registry or "Trial".
        /// </summary>
        public string LicenseKey
        {
            get => getConfiguration("LicenseKey");
            set
            {
                // The comparison ignores case, so a value that differs only in case leaves the
                // setting and the renew state as they are. The notification below is raised either
                // way.
                if (getConfiguration("LicenseKey").ToLower() != (value ?? string.Empty).ToLower())
                {
                    // Null or empty input counts as the trial license.
                    if (string.IsNullOrEmpty(value))
                        value = "Trial";

                    // "trial" in any case is swapped for the default key, which may come from the
                    // server or the registry rather than the literal "Trial".
                    if (value.ToLower() == "trial")
                        value = getDefaultValue("LicenseKey");

                    setConfigurations("LicenseKey", value);
                    // A changed key forces the next renew to reset user settings, and clearing
                    // _isRenewed makes EnsureRenewed fetch capabilities again.
                    _forceOnNextRenew = true;
                    _isRenewed = false;
                }

                NotifyPropertyChanged(nameof(LicenseKey));
            }
        }

        /// <summary>
        /// Read through getConfiguration, so a user value under "ExpiryDate" overrides the date set
        /// by the server.
        /// </summary>
        public string ExpiryDate
        {
            get => getConfiguration("ExpiryDate");
            internal set
            {
                setSetServerConfigurations("ExpiryDate", value);
                NotifyPropertyChanged(nameof(ExpiryDate));
            }
        }

        public bool HideExpiryDate
        {
            get
            {
                bool v;
                // A missing or unparsable value counts as false.
                if (bool.TryParse(getConfiguration("HideExpiryDate"), out v))
                    return v;

                return false;
            }
            internal set
            {
                setSetServerConfigurations("HideExpiryDate", value);
                NotifyPropertyChanged(nameof(HideExpiryDate));
            }
        }
        
        /// <summary>
        /// Roaming app data folder holding config.conf. It falls back to the temp folder when it
        /// cannot be created.
        /// </summary>
        private string appDataFolder;
        /// <summary>
        /// Local app data folder. It is the retry target when DownloadOcr has no write access to
        /// OcrDataPath.
        /// </summary>
        private string appLocalDataFolder;
        /// <summary>
        /// Shared temp folder for GetUniqTempFilename and ClearTempFolder. It becomes the system
        /// temp path when the application folder cannot be created.
        /// </summary>
        public static string appTempFolder;
        /// <summary>
        /// Machine-wide data folder. It is the base for the OCR data paths and falls back to the
        /// local app data folder.
        /// </summary>
        public static string appProgramDataFolder;

        /// <summary>
        /// When true, the finalizer saves user settings to config.conf.
        /// </summary>
        public bool SaveConfigOnExit{get;set;} =true;

        /// <summary>
        /// Returns a full path in appTempFolder that does not yet exist and records it for cleanup.
        /// The file itself is not created. The extension is appended as given, so it needs its own
        /// dot: ".pdf" gives a random name followed by ".pdf".
        /// </summary>
        public static string GetUniqTempFilename(string extension = "")
        {
            var filename = Path.GetRandomFileName() + extension;
            try
            {
                if (!Directory.Exists(appTempFolder))
                    Directory.CreateDirectory(appTempFolder);
            }
            catch
            {
                // Without a usable application temp folder, this and every later call use the
                // system temp path.
                appTempFolder = Path.GetTempPath();
            }


            // Draws new random names until none matches an existing file in the folder.
            while (File.Exists(Path.Combine(appTempFolder, filename)))
            {
                filename = Path.GetRandomFileName() + extension;
            }

            filename = Path.Combine(appTempFolder, filename);

            // The list is created on first use. It is static, so names from all callers collect in
            // one list.
            if (_tempfiles == null)
                _tempfiles = new List<string>();

            _tempfiles.Add(filename);

            return filename;
        }

        /// <summary>
        /// Returns false only when deleting throws. A file that does not exist counts as deleted
        /// and is dropped from the tracked list.
        /// </summary>
        public static bool DeleteTempFile(string fullpath)
        {
            try
            {
                if (File.Exists(fullpath))
                    File.Delete(fullpath);
            }
            catch
            {
                return false;
            }

            //remove it from internal list
            if (_tempfiles != null && _tempfiles.Count > 0 && _tempfiles.Contains(fullpath))
                _tempfiles.Remove(fullpath);

            return true;
        }

        /// <summary>
        /// Paths handed out by GetUniqTempFilename that have not yet been deleted through
        /// DeleteTempFile or ClearTempFolder.
        /// </summary>
        private static List<string> _tempfiles;

        /// <summary>
        /// Deletes every tracked temp file. Unless onlyKnownFiles is set, it then empties
        /// appTempFolder of all files and subfolders. Errors are traced and never thrown.
        /// </summary>
        public static void ClearTempFolder(bool onlyKnownFiles = false)
        {
            try
            {
                if (_tempfiles != null && _tempfiles.Count > 0)
                {
                    foreach (var fn in _tempfiles)
                    {
                        try
                        {
                            if (File.Exists(fn))
                                File.Delete(fn);
                        }
                        catch (IOException ioex)
                        {
                            // A delete that fails with an IOException writes the processes holding
                            // the file to the trace, to show who has it open.
                            System.Diagnostics.Trace.WriteLine(ioex);
                            //it's open in any process?
                            List<System.Diagnostics.Process> lastSystemProcs =
                                FileLockingInfo.GetProcessesLockingFile(fn);
                            foreach (var proc in lastSystemProcs)
                            {
                                System.Diagnostics.Trace.WriteLine(proc.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex);
                        }
                    }

                    // The list is emptied even for files that could not be deleted, so they are
                    // not tried again.
                    _tempfiles.Clear();
                }

                if (onlyKnownFiles)
                    return;

                string mytmpfoldername = appTempFolder;

                // Nothing is emptied when appTempFolder fell back to the system temp path, since
                // that folder is shared with other programs.
                if (Directory.Exists(mytmpfoldername) && mytmpfoldername != Path.GetTempPath())
                {
                    DirectoryInfo di = new DirectoryInfo(mytmpfoldername);

                    foreach (FileInfo file in di.GetFiles())
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex);
                        }
                    }

                    foreach (DirectoryInfo subDirectory in di.GetDirectories())
                    {
                        try
                        {
                            subDirectory.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Points per millimetre (72 points per inch divided by 25.4 mm per inch). For example, 15
        /// mm times this factor gives about 42.5 pt.
        /// </summary>
        internal const float mm2pt = 2.8346457f;
        /// <summary>
        /// Setting keys used with getConfiguration. getDefaultValue supplies built-in defaults for
        /// most of them.
        /// </summary>
        internal const string stampCompanyName = "companyName";
        internal const string stampMarginRight = "margin-right";
        internal const string stampMarginTop = "margin-top";
        internal const string stampPrintWiseOrientation = "PrintWiseOrientation";
        internal const string pageNumberMarginRight = "pagenumber-margin-right";
        internal const string pageNumberMarginTop = "pagenumber-margin-top";
        internal const string recompress = "recompress";
        /// <summary>
        /// Key for the first-run date. Its default is today's date, which getConfiguration stores
        /// on first read.
        /// </summary>
        internal const string firstrun = "firstrun";
        /// <summary>
        /// Key for the per-install GUID. Its default is a new GUID, which getConfiguration stores
        /// on first read.
        /// </summary>
        internal const string uniqIdentifier = "uniqIdentifier";
        internal const string myLanguage = "myLanguage";
        /// <summary>
        /// Lock for InitialiseFolders, created on first use.
        /// </summary>
        private object _folderinilock;
        private bool _configInitialised;
        private static string _asmpath;
        /// <summary>
        /// Folder where DownloadOcr stores trained data. It is set by InitialiseFolders, replaced
        /// by the OCRDataSet setter and changed by DownloadOcr on an access error.
        /// </summary>
        public static string OcrDataPath;

        /// <summary>
        /// Settings from config.conf plus those set at run time. Only this dictionary is written
        /// back by flush.
        /// </summary>
        private Dictionary<string, string> userConfigState;
        /// <summary>
        /// Values applied by RenewCapabilities. They serve as defaults beneath the user settings.
        /// </summary>
        private Dictionary<string, string> serversideConfigState;
        /// <summary>
        /// True makes the renew call invalidateUserConfig and write LastRenewDate. Each finished
        /// renew resets it to null.
        /// </summary>
        private bool? _forceOnNextRenew;

        /// <summary>
        /// Backing field shared by the static UIVersion and the instance CurrentUIVersion.
        /// </summary>
        private static string _uiversion;

        /// <summary>
        /// Guards creation of _instance.
        /// </summary>
        static Object _instancelock = new object();

        /// <summary>
        /// Signalled when a download ends. Null until the first download starts.
        /// </summary>
        private ManualResetEventSlim _ocrDownloadEventSlim;

        string _urltoupdatemsi = "";

        private string _latestuiversion;
        private string _latestversion;
        private bool _updateavailable;
        /// <summary>
        /// Null means unknown, so DownloadOcr will try again. OCREnabled reads null as false.
        /// </summary>
        private bool? _ocrenabled;
        private string _ocrsetting;
        private bool _splitenabled;
        private bool _multienabled;
        private bool _rotateenabled;
        private bool _redactenabled;
        private string _misc;
        List<string> _annexLines;
        List<string> _secondlines;
        List<string> _templates;

        /// <summary>
        /// Writes the same value as CurrentUIVersion but raises no change notification.
        /// </summary>
        public static string UIVersion
        {
            get => _uiversion;
            set => _uiversion = value;
        }

        public string CurrentUIVersion
        {
            get => _uiversion;
            set
            {
                // UpdateAvailable depends on this value, so the notification raised is for
                // UpdateAvailable.
                _uiversion = value;
                NotifyPropertyChanged(nameof(UpdateAvailable));
            }
        }

        public string CurrentVersion
        {
            get { return CurrentDLLVersion; }
        }

        /// <summary>
        /// Set from the server reply. UpdateAvailable compares it against the current version.
        /// </summary>
        public string LatestUIVersion
        {
            get => _latestuiversion;
            private set
            {
                _latestuiversion = value;
                NotifyPropertyChanged(nameof(LatestUIVersion));
                NotifyPropertyChanged(nameof(UpdateAvailable));
            }
        }

        /// <summary>
        /// Set from the server reply. It raises UpdateAvailable, but UpdateAvailable only compares
        /// LatestUIVersion.
        /// </summary>
        public string LatestVersion
        {
            get => _latestversion;
            private set
            {
                _latestversion = value;
                NotifyPropertyChanged(nameof(LatestVersion));
                NotifyPropertyChanged(nameof(UpdateAvailable));
            }
        }

        /// <summary>
        /// When a latest UI version is known, this compares it with the current UI version if that
        /// parses, else with the DLL version. Version compares each part as a number, so a part of
        /// 10 ranks above a part of 9.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                try
                {
                    if (LatestUIVersion != null)
                    {
                        
                        Version myCurrent = new Version(CurrentDLLVersion);

                        //maybe we have the ui
                        if (CurrentUIVersion != null)
                        {
                            Version myUIVersion;
                            if (Version.TryParse(CurrentUIVersion, out myUIVersion))
                                myCurrent = myUIVersion;
                        }

                        Version v2 = new Version(LatestUIVersion);
                        if (v2.CompareTo(myCurrent) > 0)
                            return true;

                        return false;
                    }
                }
                catch
                {
                }

                // Used when no latest UI version is known or a version string fails to parse.
                return _updateavailable;
            }
            internal set
            {
                if (_updateavailable != value)
                {
                    _updateavailable = value;
                    NotifyPropertyChanged(nameof(UpdateAvailable));
                }
            }
        }

        public string UrlToUpdateMSI
        {
            get => _urltoupdatemsi;
            internal set
            {
                if (_urltoupdatemsi != value)
                {
                    _urltoupdatemsi = value;
                    NotifyPropertyChanged(nameof(UrlToUpdateMSI));
                }
            }
        }

        /// <summary>
        /// True when the server sent "yes" or "true" (the latter in any case).
        /// </summary>
        public bool AnnounceUpdate { get; internal set; }

        public bool OCREnabled
        {
            get
            {
                // Blocks up to 5 seconds while a download is running, so a caller right after
                // startup can still see the result.
                if (_ocrDownloadEventSlim != null)
                    _ocrDownloadEventSlim.Wait(5000);

                return _ocrenabled ?? false;
            }
            private set
            {
                _ocrenabled = value;
                NotifyPropertyChanged(nameof(OCREnabled));
            }
        }

        public string OCRDataSet
        {
            // Until the setter runs, the data set is "default".
            get => _ocrsetting ?? "default";
            set
            {
                // Only the three exact lower-case names are accepted. Anything else, including
                // "Best" or null, becomes "default".
                if (new[] {"default", "best", "fast"}.Contains(value))
                    _ocrsetting = value;
                else
                    _ocrsetting = "default";

                // Each data set gets its own subfolder of the machine data folder, with a trailing
                // backslash. appProgramDataFolder must already be set, which is why the
                // constructor calls InitialiseFolders first.
                Configuration.OcrDataPath = Path.Combine(appProgramDataFolder,_ocrsetting) + @"\";

                try
                {
                    if (!Directory.Exists(OcrDataPath))
                        Directory.CreateDirectory(OcrDataPath);
                }
                catch (Exception e)
                {
                    // If the subfolder cannot be created, the data goes straight into the machine
                    // data folder.
                    OcrDataPath = appProgramDataFolder;
                }

                // Marks OCR as unknown so the next DownloadOcr fetches data for the newly chosen
                // set.
                _ocrenabled = null;
                
                NotifyPropertyChanged(nameof(OCREnabled));
                NotifyPropertyChanged(nameof(OCRDataSet));
            }
        }

        /// <summary>
        /// Feature flag from the server reply. The flag setters here and below notify only when the
        /// value actually changes.
        /// </summary>
        public bool SplitEnabled
        {
            get => _splitenabled;
            internal set
            {
                if (_splitenabled != value)
                {
                    _splitenabled = value;
                    NotifyPropertyChanged(nameof(SplitEnabled));
                }
            }
        }

        public bool MultiEnabled
        {
            get => _multienabled;
            internal set
            {
                if (_multienabled != value)
                {
                    _multienabled = value;
                    NotifyPropertyChanged(nameof(MultiEnabled));
                }
            }
        }

        public bool RotateEnabled
        {
            get => _rotateenabled;
            internal set
            {
                if (_rotateenabled != value)
                {
                    _rotateenabled = value;
                    NotifyPropertyChanged(nameof(RotateEnabled));
                }
            }
        }

        public bool RedactEnabled
        {
            get => _redactenabled;
            internal set
            {
                if (_redactenabled != value)
                {
                    _redactenabled = value;
                    NotifyPropertyChanged(nameof(RedactEnabled));
                }
            }
        }

        /// <summary>
        /// JSON text from the server reply. PermanentStamps reads its "permanentstamps" field.
        /// </summary>
        public string Misc
        {
            get => _misc;
            internal set
            {
                _misc = value;
                NotifyPropertyChanged(nameof(Misc));
            }
        }

        /// <summary>
        /// The getter never returns null. It creates an empty list on demand.
        /// </summary>
        public List<string> AnnexLines
        {
            get
            {
                if (_annexLines == null)
                    _annexLines = new List<string>();
                return _annexLines;
            }
            set
            {
                // The old list is emptied before being replaced, so any caller still holding a
                // reference to it sees an empty list.
                if ((_annexLines!=null) && _annexLines != value)
                {
                    _annexLines.Clear();
                }

                _annexLines = value;
                NotifyPropertyChanged(nameof(AnnexLines));
            }
        }

        /// <summary>
        /// A user value overrides the annex line set by the server.
        /// </summary>
        public string DefaultAnnexline
        {
            get => getConfiguration("DefaultAnnexline");
            set
            {
                setConfigurations("DefaultAnnexline",value);
                NotifyPropertyChanged(nameof(DefaultAnnexline));
            }
        }

        /// <summary>
        /// Same lazy creation and clear-on-replace rules as AnnexLines.
        /// </summary>
        public List<string> SecondLines
        {
            get
            {
                if (_secondlines == null)
                    _secondlines = new List<string>();

                return _secondlines;
            }
            set
            {
                if ((_secondlines!=null) && _secondlines != value)
                {
                    _secondlines.Clear();
                }

                _secondlines = value;
                NotifyPropertyChanged(nameof(SecondLines));
            }
        }

        public string DefaultSecondline
        {
            get => getConfiguration("DefaultSecondline");
            set
            {
                setConfigurations("DefaultSecondline",value);
                NotifyPropertyChanged(nameof(DefaultSecondline));
            }
        }

        /// <summary>
        /// Same lazy creation and clear-on-replace rules. Only the renew sets this list.
        /// </summary>
        public List<string> Templates
        {
            get
            {
                if (_templates == null)
                    _templates = new List<string>();
                return _templates;
            }
            internal set
            {
                if ((_templates != null) && _templates != value)
                {
                    _templates.Clear();
                }

                _templates = value;
                NotifyPropertyChanged(nameof(Templates));
            }
        }

        /// <summary>
        /// Returns the stored "Template" setting. If it is not in a non-empty Templates list, the
        /// first template is returned and saved as a user setting. For example, with Templates A
        /// and B and a stored C, the result is A.
        /// </summary>
        public string DefaultTemplate
        {
            get
            {
                var templ = getConfiguration("Template");
                if (Templates != null && Templates.Count > 0 &&
                    !Templates.Contains(templ))
                {
                    templ = Templates[0];
                    setConfigurations("Template", templ);
                }

                return templ;
            }
            set
            {
                setConfigurations("Template",value);
                NotifyPropertyChanged(nameof(DefaultTemplate));
            }
        }

        /// <summary>
        /// A user "permanentstamps" setting wins. Otherwise the value comes from the Misc JSON, and
        /// any parse or conversion failure gives false.
        /// </summary>
        public bool PermanentStamps
        {
            get
            {
                bool v;
                if (!bool.TryParse(getConfiguration("permanentstamps"), out v))
                {
                    if (Misc != null)
                    {
                        try
                        {
                            JObject jsonmisc = JObject.Parse(Misc);
                            if ((bool) jsonmisc["permanentstamps"])
                                return true;
                        }
                        catch
                        {
                        }
                    }

                    return false;
                }
                else return v;
            }
            set
            {
                setConfigurations("permanentstamps", value.ToString());
                NotifyPropertyChanged(nameof(PermanentStamps));
            }
        }

        /// <summary>
        /// Clamped to at least 2 and at most the processor count. With 8 processors, a stored "16"
        /// gives 8, "1" gives 2, and text that is not a number gives 2. With nothing stored, the
        /// default is the processor count itself.
        /// </summary>
        public int MaxDegreeOfParallelism
        {
            get
            {
                int r;
                if (!int.TryParse(getConfiguration(nameof(MaxDegreeOfParallelism)), out r))
                    return 2;
                else
                {
                    // On a single-processor machine the upper bound wins, so the result is 1.
                    return Math.Min(Math.Max(r, 2), Environment.ProcessorCount);
                }
            }
            set
            {
                value = Math.Min(Math.Max(value, 2), Environment.ProcessorCount);
                setConfigurations(nameof(MaxDegreeOfParallelism), value);
                NotifyPropertyChanged(nameof(MaxDegreeOfParallelism));
            }
        }

        /// <summary>
        /// Creates the instance once with a lock checked twice. It retries the Syncfusion license
        /// on every access until one registration has succeeded.
        /// </summary>
        public static Configuration Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (_instancelock == null)
                        _instancelock = new object();

                    lock (_instancelock)
                    {
                        if (_instance == null)
                            _instance = new Configuration();
                    }
                }

                if (!_syncfusionLicenseInitialised)
                    InitialiseLicense();

                return _instance;
            }
        }

        /// <summary>
        /// Makes sure both locks exist before going through Instance.
        /// </summary>
        private static Configuration CreateInstance()
        {
            if (_instancelock == null)
                _instancelock = new object();

            if (LockInit == null)
                LockInit = new object();

            return Instance;
        }

        /// <summary>
        /// Private, so instances come only from Instance.
        /// </summary>
        Configuration()
        {
            // A second construction returns at once, without queuing another renew.
            if (_isInitialised)
                return;

            _isInitialised = true;
            
            if (_instancelock == null)
                _instancelock = new object();

            if (LockInit == null)
                LockInit = new object();
            
            // Must come before OCRDataSet, whose setter builds OcrDataPath from
            // appProgramDataFolder.
            InitialiseFolders();
            OCRDataSet = "default";

            // The renew runs on the queue, so construction does not wait for the network.
            RenewCapabilitiesInQueue();
        }

        /// <summary>
        /// Runs on the finalizer thread when the instance is collected. It saves settings and
        /// removes the application temp folder it created, but never the system temp path.
        /// </summary>
        ~Configuration()
        {
            if(SaveConfigOnExit)
            SaveConfiguration();
            try
            {

                if (ClearTempOnExit && Directory.Exists(appTempFolder) &&
                    appTempFolder != System.IO.Path.GetTempPath())
                    Directory.Delete(appTempFolder, true);
                

            }
            catch
            {
                
            }
        }
        /// <summary>
        /// after registering syncfusion license to a specific version, it will stall with newer versions and kill the application
        /// therefore we block it after its done
        /// </summary>
        internal static void InitialiseLicense(string sfLicenseKey=null, bool force = false)
        {
            try
            {
                if (_syncfusionLicenseInitialised && !force)
                   
                    return;
               
                // Set before registering, so further calls return early. The catch resets it if
                // registration or the check fails.
                _syncfusionLicenseInitialised = true;
                SyncfusionLicenseProvider.RegisterLicense(sfLicenseKey ?? _sfDefaultLicenseKey);

                // A non-null result from the license check is taken as failure text. It is thrown,
                // caught below, and reported.
                var res = FusionLicenseProvider.GetLicenseType(Platform.FileFormats);
                if (res != null)
                    throw new EasyPDFException(0, "Syncfusion Initialisation failed: " + res);
            }
            catch (Exception ex)
            {
                _syncfusionLicenseInitialised = false;

                string message = "Syncfusion Initialisation failed";
                var e = new EasyPDFException(0, message, ex);

                // Failures are reported and swallowed. Callers continue without a registered
                // license and try again on the next Instance access.
                CommunicationService.submitErrorReport(e);
            }
        }

        /// <summary>
        /// Sets the temp, roaming, local and machine-wide data folders, each under the same
        /// application subfolder name, and falls back when a folder cannot be created or written.
        /// Roaming and local fall back to temp, and machine-wide falls back to local. OcrDataPath
        /// is reset to the machine-wide folder.
        /// </summary>
        void InitialiseFolders()
        {
            if (_folderinilock == null)
                _folderinilock = new object();

            lock (_folderinilock)
            {
                appTempFolder = Path.Combine(System.IO.Path.GetTempPath(), "PDFPlusPlus");

                var folder_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                appDataFolder = Path.Combine(folder_path, "PDFPlusPlus");
                folder_path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                appLocalDataFolder = Path.Combine(folder_path, "PDFPlusPlus");
                folder_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                appProgramDataFolder = Path.Combine(folder_path, "PDFPlusPlus");

                bool mylocalprogramdatafolderavailable = false;

                //we do wanna make sure the temp folder is available
                try
                {
                    if (!Directory.Exists(appTempFolder))
                    {
                        // The temp folder is marked for deletion on exit only when this call
                        // created it.
                        ClearTempOnExit = true;
                        Directory.CreateDirectory(appTempFolder);
                    }
                }
                catch (Exception ex)
                {
                    //we have no write access to this folder, so just use the default temp folder
                    appTempFolder = System.IO.Path.GetTempPath();
                }

                try
                {
                    if (!Directory.Exists(appDataFolder))
                        Directory.CreateDirectory(appDataFolder);
                }
                catch (Exception)
                {
                    appDataFolder = appTempFolder;
                }

                try
                {
                    if (!Directory.Exists(this.appLocalDataFolder))
                    {
                        Directory.CreateDirectory(this.appLocalDataFolder);
                        mylocalprogramdatafolderavailable = true;
                    }
                    else
                    {
                        // An existing folder counts only if it is writable. Otherwise the temp
                        // folder is used.
                        if (Folders.HasWriteAccessToFolder(appLocalDataFolder))
                            mylocalprogramdatafolderavailable = true;
                    }

                    if (!mylocalprogramdatafolderavailable)
                        appLocalDataFolder = appTempFolder;
                }
                catch (Exception ex)
                {
                    appLocalDataFolder = appTempFolder;
                }

                try
                {
                    // Reused as the writability flag for the machine-wide folder.
                    mylocalprogramdatafolderavailable = false;

                    if (!Directory.Exists(appProgramDataFolder))
                    {
                        Directory.CreateDirectory(appProgramDataFolder);
                        mylocalprogramdatafolderavailable = true;
                    }
                    else
                    {
                        if (Folders.HasWriteAccessToFolder(appProgramDataFolder))
                            mylocalprogramdatafolderavailable = true;
                    }

                    if (!mylocalprogramdatafolderavailable)
                        appProgramDataFolder = appLocalDataFolder;
                }
                catch (Exception ex)
                {
                    appProgramDataFolder = appLocalDataFolder;
                }

                OcrDataPath = appProgramDataFolder;
            }
        }


        /// <summary>
        /// Loads config.conf once under LockInit. Later calls return at once because the user
        /// dictionary already exists.
        /// </summary>
        void initConfig()
        {
            if (LockInit == null)
                LockInit = new object();

            lock (LockInit)
            {
                if (userConfigState != null)
                    return;

                // Created before the file is read, so later calls see a dictionary even when
                // reading fails or no file exists.
                userConfigState = new Dictionary<string, string>();

                if (serversideConfigState == null) serversideConfigState = new Dictionary<string, string>();

                try
                {
                    if (File.Exists(appDataFolder + @"\config.conf"))
                    {
                        var content = File.ReadAllLines(appDataFolder + @"\config.conf");
                        foreach (var l in content)
                        {
                            try
                            {
                                // Lines starting with # are comments. Each other line is split at
                                // the first '=' only, so "a=b=c" gives key "a" and value "b=c".
                                if (!l.StartsWith("#"))
                                {
                                    var key = l.Split(new[] {'='}, 2)[0].Trim();
                                    // A line without '=', including a blank line, has no second
                                    // part. The exception skips just that line.
                                    var value = l.Split(new[] {'='}, 2)[1].Trim();

                                    // A key that appears again overwrites the earlier value.
                                    if (!userConfigState.ContainsKey(key))
                                        userConfigState.Add(key, value);
                                    else
                                        userConfigState[key] = value;
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        _configInitialised = true;
                    }

                    //if we have an different endpoint, use. otherwise just use the default sever address
                    if (getConfiguration("UrlToApi").Length > 5)
                    {
                        CommunicationService.UrlToApi = getConfiguration("UrlToApi");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes the user settings to config.conf.
        /// </summary>
        public void SaveConfiguration()
        {
            flush();
        }

        /// <summary>
        /// Rewrites config.conf from scratch with only user values that differ from the current
        /// default. A value equal to the server or built-in default is dropped, and any error is
        /// swallowed.
        /// </summary>
        internal void flush()
        {
            try
            {
                // If initConfig never ran, the dictionary is null, this throws, and nothing is
                // written.
                List<string> allines = new List<string>(userConfigState.Count + 1);

                lock (LockInit)
                {
                    foreach (var kvp in userConfigState)
                    {
                        // A trial license key is never saved.
                        if (kvp.Key.ToLower() == "licensekey" && kvp.Value.ToLower() == "trial")
                            continue;

                        if (getDefaultValue(kvp.Key) == kvp.Value)
                            continue;

                        string line = kvp.Key + "=" + kvp.Value;
                        allines.Add(line);
                    }
                }

                // Comment lines from the old file are not carried over.
                File.WriteAllLines(appDataFolder + @"\config.conf", allines);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Replaces the user dictionary with a small set of kept values, so server values show
        /// through for everything else. With all=false, the language, orientation, stamp, binder
        /// type and API address settings are kept as well.
        /// </summary>
        private void invalidateUserConfig(bool all = false)
        {
            var tempDic = new Dictionary<string, string>();
            // Values are read through the getters, so defaults in effect now become explicit user
            // entries.
            tempDic.Add("LicenseKey", LicenseKey);
            tempDic.Add("LastRenewDate", getConfiguration("LastRenewDate"));
            tempDic.Add(firstrun, getConfiguration(firstrun));
            tempDic.Add(uniqIdentifier, getConfiguration(uniqIdentifier));

            if (!all)
            {
                tempDic.Add(myLanguage, getConfiguration(myLanguage));
                tempDic.Add(stampPrintWiseOrientation, getConfiguration(stampPrintWiseOrientation));
                tempDic.Add("permanentstamps", PermanentStamps.ToString());
                tempDic.Add("LegalBinderType", getConfiguration("LegalBinderType"));
                tempDic.Add("UrlToApi", getConfiguration("UrlToApi"));
            }

            // The whole dictionary is swapped under the lock, so readers see either the old set or
            // the new one.
            lock (LockInit)
            {
                userConfigState = tempDic;
            }
        }

        /// <summary>
        /// Returns the server value for the key when the server dictionary has one (a null value
        /// becomes ""), else a built-in default, else "".
        /// </summary>
        private string getDefaultValue(string key)
        {
            if (serversideConfigState == null)
            {
                lock (LockInit)
                {
                    if (serversideConfigState == null)
                        serversideConfigState = new Dictionary<string, string>();
                }
            }


            lock (LockInit)
            {
                if (serversideConfigState.ContainsKey(key))
                {
                    return serversideConfigState[key] ?? "";
                }
            }

            
            try
            {
                switch (key)
                {
                    case recompress:
                        return "false";
                    case stampMarginRight:
                        return "15";
                    case stampMarginTop:
                        return "5";
                    case pageNumberMarginRight:
                        return "4";
                    case pageNumberMarginTop:
                        return "4";
                    case firstrun:
                        // A new value on every call. getConfiguration stores it for this key.
                        return DateTime.Today.ToString("yyyy-MM-dd");
                    case uniqIdentifier:
                        // A new GUID on every call. getConfiguration stores it for this key.
                        return System.Guid.NewGuid().ToString();
                    case "LicenseKey":
                        string res = "Trial";
                        //Read from registry here.
                        //get the licensekey if it found inside Registry of node then'll read otherwise it 'll return trial.
                        try
                        {
                            // The registry holds a machine-wide default key. On other platforms
                            // the result stays "Trial".
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                using (var key2 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                                {
                                    using (
                                        RegistryKey oKey = key2.OpenSubKey("SOFTWARE\\BraneLia\\PDFPlusPlus"))
                                    {
                                        if (oKey != null)
                                        {
                                            // If the key exists but has no such value, GetValue
                                            // gives null and ToString throws. The catch then
                                            // leaves "Trial" and the 64-bit view is not checked.
                                            res = oKey.GetValue("defaultlicensekey").ToString();
                                            oKey.Close();
                                        }
                                    }
                                }

                                // Checks the 64-bit view of the registry only when the 32-bit view
                                // gave nothing.
                                if (res == "Trial")
                                {
                                    //maybe we are on x64 machine and the app is built for anycpu and got "moved" into wow64
                                    using (var key2 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                                    {
                                        using (
                                            RegistryKey oKey = key2.OpenSubKey("SOFTWARE\\BraneLia\\PDFPlusPlus"))
                                        {
                                            if (oKey != null)
                                            {
                                                res = oKey.GetValue("defaultlicensekey").ToString();
                                                oKey.Close();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            //do nothing
                        }

                        // A blank registry value is treated as no license.
                        return (!string.IsNullOrWhiteSpace(res) ? res : "Trial");
                    case myLanguage:
                        // Culture name of the current UI, such as "en-US".
                        return System.Globalization.CultureInfo.CurrentUICulture.Name;
                    case stampCompanyName:
                        return "Firm";

                    case "UrlToApi":
                        return "https://api.pdfservice.example/enc.php";
                    case stampPrintWiseOrientation:
                        return "true";
                    case "MaxDegreeOfParallelism":
                        // The MaxDegreeOfParallelism getter then clamps this to its range.
                        return System.Environment.ProcessorCount.ToString();
                    
                    case "LowDPIThreshold":
                        return "200";
                    default:
                        // Unknown keys get an empty string.
                        return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Waits only on a renew started by EnsureRenewed. Queued renews are not tracked.
        /// </summary>
        internal void WaitForRenewToComplete()
        {
            if (ShallIWaitForRenewToComplete)
                _renewtask.Wait();
        }

        /// <summary>
        /// Queues a renew that blocks its queue item until it finishes. A null or completed queue
        /// is replaced first.
        /// </summary>
        internal void RenewCapabilitiesInQueue(bool force = false)
        {
            if (multiThreadQueue == null || multiThreadQueue.IsCompleted)
                multiThreadQueue = new MultiThreadQueue(1, ThreadPriority.Normal);

            multiThreadQueue.Enqueue(() =>
            {
                // Wait wraps any renew exception in an AggregateException on the queue worker.
                RenewCapabilities(force).Wait();
            });
        }

        /// <summary>
        /// With no usable reply (a failed request, or 3 characters or fewer), no server value
        /// changes, but the state is still marked renewed and ConfigurationRefreshed is raised.
        /// A longer reply that is not JSON throws before anything is applied or marked renewed.
        /// </summary>
        public async Task RenewCapabilities(bool force = false)
        {
            // Set before the first await, so EnsureRenewed sees the renew as running from the
            // start.
            _isRenewInProgress = true;

            if (!_syncfusionLicenseInitialised)
                InitialiseLicense();

            // Loads the saved settings, so the LastRenewDate and license comparisons below see the
            // stored values.
            initConfig();

            if (force)
                _forceOnNextRenew = true;

            string json = null;

            try
            {
                // A failed request counts as no reply.
                json = await CommunicationService.getCapabilitiesJSONEncryptedAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                json = null;
            }

            
            var pro = new CapabilityRequest();
            
            if (!string.IsNullOrWhiteSpace(json) && json.Length > 3)
            {
                try
                {
                    // Fills pro from the JSON. Null values and unknown members are skipped, so
                    // fields left out keep the CapabilityRequest defaults.
                    JsonConvert.PopulateObject(json, pro,
                        new JsonSerializerSettings()
                            {NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore});
                }
                catch
                {
                    // A reply that is not JSON ends the renew here. The flag is cleared first, so
                    // EnsureRenewed does not wait for it forever.
                    _isRenewInProgress = false;
                    throw;
                }

                #region urltoapi

                try
                {
                    // A different API address (ignoring case) is saved and a forced renew is
                    // queued against it. The return skips everything below, so the flags and the
                    // event wait for that queued renew.
                    if (!string.IsNullOrWhiteSpace(pro.UrlToAPI) &&
                        pro.UrlToAPI.ToLower() != CommunicationService.UrlToApi.ToLower())
                    {
                        //user wants to use another endpoint
                        CommunicationService.UrlToApi = pro.UrlToAPI;
                        this.setConfigurations("UrlToApi", pro.UrlToAPI);
                        this.SaveConfiguration();
                        this.RenewCapabilitiesInQueue(true);
                        return;
                    }
                }
                catch
                {
                }

                #endregion

                try
                {
                    DateTime oDate = DateTime.Today;
                    // A forced reset happens when no valid LastRenewDate is stored, or when the
                    // server's force date is later than it, even by a single day.
                    if (!(DateTime.TryParse(this.getConfiguration("LastRenewDate"), out oDate)) ||
                        pro.ForceRenewDate.Date > oDate)
                        _forceOnNextRenew = true;
                }
                catch
                {
                    _forceOnNextRenew = true;
                }

                if (_forceOnNextRenew == true)
                {
                    // Drops the user settings not in the keep list, so the server values applied
                    // below take effect.
                    invalidateUserConfig();
                }

                #region licensekey

                try
                {
                    if (pro.Licensekey != null)
                    {
                        if (LicenseKey != pro.Licensekey)
                        {
                            // The key is stored before the property is set, so the setter finds it
                            // unchanged and only raises the notification. _isRenewed is therefore
                            // not cleared here.
                            setConfigurations("LicenseKey", pro.Licensekey);
                            LicenseKey = pro.Licensekey;
                        }
                    }
                }
                catch
                {
                }

                #endregion

              
                
                try
                {
                   
                    // "yes" must be lower case, while "true" is matched in any case.
                    if (pro.AnnounceUpdate != null)
                        AnnounceUpdate = (pro.AnnounceUpdate == "yes" || pro.AnnounceUpdate.ToLower() == "true");

                    if (pro.LatestVersion != null)
                        LatestVersion = pro.LatestVersion;
                    if (pro.LatestUIVersion != null)
                        LatestUIVersion = pro.LatestUIVersion;

                    if (pro.UrlToUpdate != null)
                        UrlToUpdateMSI = pro.UrlToUpdate;
                }
                catch
                {
                }

                #region ExpiryDate

                try
                {
                        #region licenseExpiry

                        // Stored as a server value in year-month-day form. A user "ExpiryDate"
                        // setting still overrides it when read.
                        setSetServerConfigurations("ExpiryDate",
                            pro.Expirydate.Date.ToString("yyyy-MM-dd"));
                        if (pro.Expirydate.Date < DateTime.Today)
                        {
                            LicenseExpired = true;
                        }
                        else
                        {
                            LicenseExpired = false;
                        }

                        // LicenseExpired is static, but the notification is raised on this
                        // instance so bindings to it refresh.
                        OnPropertyChanged("LicenseExpired");

                        #endregion
                }
                catch(Exception ex)
                {
                }

                #endregion

                #region hideExpiry

                try
                {
                    // Stored as a server value through the property setter, which also notifies.
                    HideExpiryDate = pro.HideExpirydate;
                }
                catch(Exception ex)
                {
                }

                #endregion

                #region autoRenew

                try
                {
                    setSetServerConfigurations("AutoRenew", pro.AutoRenew);
                }
                catch(Exception ex)
                {
                }

                #endregion

                try
                {
                    // Registers the server's Syncfusion key only when both key and version are
                    // given and the version is greater than the default key's version. force
                    // bypasses the already-initialised check.
                    if (!string.IsNullOrWhiteSpace(pro.SFLicenseKey) &&
                        !string.IsNullOrWhiteSpace(pro.SFLicenseKeyVersion))
                    {
                        Version v1 = new Version(_sfDefaultLicenseKeyVersion);
                        Version v2 = new Version(pro.SFLicenseKeyVersion);

                        if (v2.CompareTo(v1) > 0)
                            InitialiseLicense(pro.SFLicenseKey, true);
                    }
                }
                catch
                {
                    // A version string that fails to parse falls back to the default key. If a
                    // license is already registered, that call returns at once.
                    InitialiseLicense();
                }

                try
                {
                    // The two PDFTRON values are stored only when they are not blank.
                    if (!string.IsNullOrWhiteSpace(pro.PDFTRONLicenseKey))
                        setSetServerConfigurations("PDFTRONLicenseKey", pro.PDFTRONLicenseKey);
                }
                catch
                {
                }

                try
                {
                    if (!string.IsNullOrWhiteSpace(pro.PDFTRONLicenseKeyVersion))
                        setSetServerConfigurations("PDFTRONLicenseKeyVersion", pro.PDFTRONLicenseKeyVersion);
                }
                catch
                {
                }
                
                #region secondlines

                try
                {
                    if (pro.DefaultSecondline != null)
                    {
                        // The server's default second line becomes a server value. A user
                        // DefaultSecondline still overrides it.
                        setSetServerConfigurations("DefaultSecondline", pro.DefaultSecondline);
                        OnPropertyChanged("DefaultSecondline");
                    }
                }
                catch
                {
                }

              

                try
                {
                    // Setting null notifies, and the getter then creates a new empty list, so the
                    // list is always rebuilt from this reply.
                    if (SecondLines!=null)
                    {
                        SecondLines.Clear();
                        SecondLines = null;
                    }

                    // A reply without second lines leaves an empty list.
                    if (pro.Secondlines != null)
                        SecondLines = pro.Secondlines.ToList();

                    if (SecondLines == null)
                        SecondLines = new List<string>();
                    // The server default is put first, then the effective default, so the
                    // effective one ends up at the front. For example, list B, C with server
                    // default A and user default D becomes D, A, B, C.
                    if (SecondLines!=null && pro.DefaultSecondline != null && pro.DefaultSecondline.Length > 0 &&
                        !SecondLines.Contains(pro.DefaultSecondline))
                        SecondLines.Insert(0, pro.DefaultSecondline);
                    if (SecondLines!=null &&DefaultSecondline != null && DefaultSecondline.Length > 0 &&
                        !SecondLines.Contains(DefaultSecondline))
                        SecondLines.Insert(0, DefaultSecondline);

                    // Without a server default, the first entry becomes it. For example, list B, C
                    // with no defaults anywhere sets the default to B.
                    if (SecondLines!=null && SecondLines.Count > 0 && string.IsNullOrEmpty(pro.DefaultSecondline))
                    {
                        setSetServerConfigurations("DefaultSecondline", SecondLines[0]);
                        OnPropertyChanged("DefaultSecondline");
                    }

                    OnPropertyChanged("SecondLines");
                }
                catch
                {
                    // On any error the list is reset. The next read of SecondLines gives an empty
                    // list.
                    if (SecondLines != null)
                        SecondLines.Clear();
                    SecondLines = null;
                }

                #endregion
                #region defaultAnnexline

                try
                {
                    if (pro.DefaultAnnexline != null)
                    {
                        setSetServerConfigurations("DefaultAnnexline", pro.DefaultAnnexline);
                        OnPropertyChanged("DefaultAnnexline");
                    }
                }
                catch
                {
                }

              
                #endregion

                #region annexlines
                try
                {
                    // Unlike second lines, annex lines are replaced only when the reply has a
                    // non-empty list. Otherwise the earlier entries remain.
                    if (pro.Annexlines != null && pro.Annexlines.Count > 0)
                    {
                        if (AnnexLines != null)
                        {
                            AnnexLines.Clear();
                            AnnexLines = null;
                        }

                        AnnexLines = pro.Annexlines.ToList();
                    }

                    if (AnnexLines == null)
                        AnnexLines = new List<string>();
                    // Default annex lines are inserted at the front in the same order as for
                    // second lines.
                    if (AnnexLines!=null && pro.DefaultAnnexline != null && pro.DefaultAnnexline.Length > 0 &&
                        !AnnexLines.Contains(pro.DefaultAnnexline))
                        AnnexLines.Insert(0, pro.DefaultAnnexline);
                    if (AnnexLines!=null && DefaultAnnexline != null && DefaultAnnexline.Length > 0 &&
                        !AnnexLines.Contains(DefaultAnnexline))
                        AnnexLines.Insert(0, DefaultAnnexline);

                    // Without a server default, the first annex line becomes the server default.
                    if (AnnexLines!=null && AnnexLines.Count > 0 && string.IsNullOrEmpty(pro.DefaultAnnexline))
                    {
                        setSetServerConfigurations("DefaultAnnexline", AnnexLines[0]);
                        OnPropertyChanged("DefaultAnnexline");
                    }

                    OnPropertyChanged("AnnexLines");
                }
                catch
                {
                    if (AnnexLines != null)
                        AnnexLines.Clear();
                    AnnexLines = null;
                }
                #endregion


                #region templates

                try
                {
                    // A reply without templates keeps the current list.
                    if (pro.Templates != null)
                    {
                        if (Templates == null)
                            Templates = new List<string>();
                        Templates.Clear();
                        Templates = (List<string>) pro.Templates.ToList();
                        OnPropertyChanged("Templates");
                    }
                }
                catch
                {
                }

                try
                {
                    if (Templates != null && Templates.Count > 0)
                    {
                        // The first template becomes the server value under "DefaultTemplate".
                        // Reading DefaultTemplate itself already falls back to the first template
                        // when the stored one is not in the list.
                        setSetServerConfigurations("DefaultTemplate", Templates[0]);
                        if (!Templates.Contains(DefaultTemplate))
                            DefaultTemplate = null;
                    }
                }
                catch
                {
                }

                #endregion


                #region splitenabled

                try
                {
                    // A flag left out of the reply counts as enabled. "yes" or "true" in any case
                    // enables, and any other value disables. The next three flags follow the same
                    // rule.
                    var v = pro.SplitEnabled ?? "yes";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                        {
                            this.SplitEnabled = true;
                        }
                        else
                            this.SplitEnabled = false;
                    }
                    else
                        this.SplitEnabled = false;
                }
                catch
                {
                    //leave default
                }

                #endregion

                #region multienabled

                try
                {
                    string v = pro.MultiEnabled ?? "yes";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            this.MultiEnabled = true;
                        else
                            this.MultiEnabled = false;
                    }
                    else
                        this.MultiEnabled = false;
                }
                catch
                {
                    //leave default
                }

                #endregion

                #region rotateenabled

                try
                {
                    var v = pro.RotateEnabled ?? "yes";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            this.RotateEnabled = true;
                        else
                            this.RotateEnabled = false;
                    }
                    else
                        this.RotateEnabled = false;
                }
                catch
                {
                    //leave default
                }

                #endregion

                #region redactenabled

                try
                {
                    var v = pro.RedactEnabled ?? "yes";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            this.RedactEnabled = true;
                        else
                            this.RedactEnabled = false;
                    }
                    else
                        this.RedactEnabled = false;
                }
                catch
                {
                    //leave default
                }

                #endregion

                #region redactexpiry

                try
                {
                    // Stored in year-month-day form. If reading or formatting the date throws, the
                    // previous value stays.
                    setSetServerConfigurations("RedactExpiryDate",
                        pro.RedactExpirydate.Date.ToString("yyyy-MM-dd"));
                }
                catch
                {
                    //leave default
                }

                #endregion

                #region bookmarkeditor

                try
                {
                    // Unlike the flags above, a bookmark editor flag left out of the reply counts
                    // as disabled.
                    var v = pro.BookmarkeditorEnabled ?? "false";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            setSetServerConfigurations("BookmarkeditorEnabled",
                                true.ToString());
                        else
                            setSetServerConfigurations("BookmarkeditorEnabled",
                                false.ToString());
                    }
                    else
                        setSetServerConfigurations("BookmarkeditorEnabled", false.ToString());

                    OnPropertyChanged("BookmarkeditorEnabled");
                }
                catch
                { }

                #endregion
                #region legalbinder

                try
                {
                    // A legal binder flag left out of the reply also counts as disabled.
                    var v = pro.LegalBinderEnabled ?? "false";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            setSetServerConfigurations("LegalBinderEnabled",
                                true.ToString());
                        else
                            setSetServerConfigurations("LegalBinderEnabled",
                                false.ToString());
                    }
                    else
                        setSetServerConfigurations("LegalBinderEnabled", false.ToString());

                    OnPropertyChanged("LegalBinderEnabled");
                }
                catch
                { }
                #endregion

                #region legalbinderexpiry

                try
                {
                    setSetServerConfigurations("LegalBinderExpirydate",
                        pro.LegalBinderExpirydate.Date.ToString("yyyy-MM-dd"));
                }
                catch
                {
                    //leave default
                }

                #endregion

                #region languageselect

                try
                {
                    // A language selector flag left out of the reply counts as enabled.
                    var v = pro.LanguageSelecterEnabled ?? "yes";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            setSetServerConfigurations("LanguageSelecterEnabled",
                                true.ToString());
                        else
                            setSetServerConfigurations("LanguageSelecterEnabled",
                                false.ToString());
                    }
                    else
                        setSetServerConfigurations("LanguageSelecterEnabled", false.ToString());
                }
                catch
                { }
                #endregion

                #region MARKasExpired
                try
                {
                    // A MarkExpired value left out of the reply counts as yes, so MarkExpired
                    // becomes true.
                    var v = pro.MarkExpired ?? "yes";
                    if (v != null)
                    {
                        if (v.ToLower() == "yes" || v.ToLower() == "true")
                            MarkExpired = true;
                        else
                            MarkExpired = false;
                    }
                    else
                        MarkExpired = false;

                    OnPropertyChanged("MarkExpired");
                
                }
                catch
                {
                    //nothing
                }
                #endregion
                
                #region marginsteps
                try
                {
                    {
                        var v = pro.DefaultMarginTop;
                        int res;
                        // Only values that parse as int replace the margins. Non-numeric text
                        // leaves the server or built-in default ("5" top, "15" right).
                        if (v!=null && int.TryParse(v, out res))
                            setSetServerConfigurations(stampMarginTop,
                            res);
                    }

                    {
                        var v = pro.DefaultMarginRight;
                        int res;
                        if (v != null && int.TryParse(v, out res))
                            setSetServerConfigurations(stampMarginRight,
                            res);
                    }
                }
                catch
                {
                    //keep defaults
                }
                #endregion

                #region pagenumbermargins
                
                try
                {
                    {
                        var v = pro.DefaultPagenumberMarginTop;
                        int res;
                        // The same rule applies to page number margins, whose built-in defaults
                        // are "4" and "4".
                        if (v != null && int.TryParse(v, out res))
                            setSetServerConfigurations(pageNumberMarginTop,
                                res);
                    }

                    {
                        var v = pro.DefaultPagenumberMarginRight;
                        int res;
                        if (v != null && int.TryParse(v, out res))
                            setSetServerConfigurations(pageNumberMarginRight,
                                res);
                    }

                }
                catch (Exception ex)
                {
                }
                #endregion
                #region maxpagesperrequest
                try
                {
                    // Zero or negative values leave the previous limit.
                    if (pro.PagesPerRequest > 0)
                        setSetServerConfigurations("MaxPagesPerRequest", pro.PagesPerRequest);
                }
                catch
                {
                }
                #endregion

                #region criminal law
                
                try
                {
                    // A value left out of the reply is stored as "False".
                    var v = pro.CriminalLaw ?? false.ToString();
                    
                   setSetServerConfigurations("criminallaw", v);
                }
                catch(Exception ex)
                {
                    //keep defaults
                }
                #endregion

              
                #region urltoocrdata

                try
                {
                    // Blank values keep the current OCR data address.
                    if (!string.IsNullOrWhiteSpace(pro.UrlToOCRData))
                    {
                        CommunicationService.UrlToOCRData = pro.UrlToOCRData;
                    }
                }
                catch
                {
                }

                #endregion
                #region tesseractversion
                
                try
                {
                    var v = pro.TesseractVersion;
                    // A version above 3 selects engine 4, 1 to 3 selects engine 3, and 0 or less
                    // changes nothing. For example, 5 gives 4, and 3 while at 4 gives 3.
                    if (v > 3)
                    {
                        if (OcrVersion <= 3)
                            _ocrenabled = null;
                        OcrVersion = 4;
                    }
                    else if (v > 0)
                    {
                        if (OcrVersion > 3)
                            _ocrenabled = null;
                        OcrVersion = 3;
                    }
                }
                catch
                {
                }
                #endregion

                #region OCRDataSet

                try
                {
                    var v = pro.OCRDataSet;
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        setSetServerConfigurations("OCRDataSet", v);
                        // The OCRDataSet setter also resets _ocrenabled, so a set sent by the
                        // server is always downloaded again after this renew.
                        OCRDataSet = v;
                    }
                }
                catch (Exception e)
                {
                }
                #endregion

                #region misc
                
                try
                {
                    // A reply without Misc sets Misc to null, so PermanentStamps then depends only
                    // on the user setting.
                    var v= pro.Misc?.ToString();
                   
                        this.Misc = v;
                    
                }
                catch
                {
                }

                #endregion
            }
            // Runs whether or not the reply was usable, so a forced renew records today even when
            // the request failed.
            if (_forceOnNextRenew == true)
            {
                setConfigurations("LastRenewDate", DateTime.Today.ToString("yyyy-MM-dd"));
            }

            // The flags are cleared before the event is raised, so handlers that call
            // EnsureRenewed do not wait.
            _forceOnNextRenew = null;
            _isRenewInProgress = false;
            _isRenewed = true;
            ConfigurationRefreshed?.Invoke(this, new EventArgs()); //notify other updates
            
           
            
                try
                {
                    // Queued after the renew, so the download uses the data set and engine version
                    // just applied. The queued action starts DownloadOcr without waiting for it,
                    // and exceptions from the download are not caught here.
                    multiThreadQueue?.Enqueue(()=>
                    {
                        DownloadOcr().ConfigureAwait(false);
                    });
                  
                }
                catch (Exception e)
                {
                    CommunicationService.submitErrorReport(e);
                }
            
        }

        private void StartOcrDownload()
        {
          this.DownloadOcr().ConfigureAwait(false);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for an explicit name. The renew uses it with literal property
        /// names.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        /// <summary>
        /// Static lock shared by both dictionaries. It is created on demand by the constructor,
        /// initConfig or CreateInstance.
        /// </summary>
        private static Object LockInit;

        // Notify UI when System property changed
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no argument, CallerMemberName fills in the calling property's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
