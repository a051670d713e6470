/*
 * Supplies the shared groundwork for a browser automation agent: logging to several XML and text
 * files, checking the OS and Internet Explorer versions, changing Windows registry settings,
 * building lists of dates for downloads, and watching a download folder. Every routine reports
 * through WriteCaptureFile, a timestamped XML log whose writer opens when the object is built and
 * stays open until a mode-2 call closes it. Failures also go to an error file with a numeric code,
 * and WriteExceptionError feeds both logs. InitializeOsSpecifics and InitializeIeSpecifics must
 * run before the methods that read iOsVersion and iIeVersion, because those fields stay 0 until
 * then. CheckForUserAbort watches for an abort file and ends the run by closing the log, recording
 * the error and writing the done file.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Threading;

namespace AutoWeb
{
public class AutoWebBase
{
    //
    // WebEcs Standard Error Codes
    //
    public const int UNDEFINED_ERROR = 0;
    /// <summary>
    /// Error codes are written as the ErrorType of each ErrorEntry in the error file.
    /// </summary>
    public const int OS_VERSION_ERROR = 1;
    public const int IE_VERSION_ERROR = 2;
    /// <summary>
    /// Shared by the certificate check and the URL-retrieval check, so the code alone does not say
    /// which of the two failed.
    /// </summary>
    public const int URL_ACCESS_ERROR = 3;
    public const int PAGE_LOAD_ERROR = 4;
    public const int USER_LOGIN_ERROR = 5;
    public const int WEBSITE_ERROR = 6;
    public const int TRANSFER_ERROR = 7;
    public const int INSTALL_ERROR = 8;
    /// <summary>
    /// Used by WriteExceptionError for every caught exception it reports.
    /// </summary>
    public const int EXCEPTION_ERROR = 9;
    /// <summary>
    /// Recorded by CheckForUserAbort just before the process exits.
    /// </summary>
    public const int USER_ABORT_ERROR = 10;


    //
    // WebEcs Constants
    //
    private const int WINDOWS_XP = 5;
    /// <summary>
    /// Together with WINDOWS_XP, these equal the NT major versions that InitializeOsSpecifics
    /// accepts, and they are the only values it stores in iOsVersion.
    /// </summary>
    private const int WINDOWS_VISTA = 6;
    
    public const string WEB_ECS_STARTUP_SCRIPT = @"c:\norrimex\ecs\EcsInfo.velranex";
    
    /// <summary>
    /// Written with the text Done by WriteDoneFile, including on user abort.
    /// </summary>
    public const string WEB_ECS_DONE_FILE = @"c:\norrimex\ecs\webecsdone.velranex";
    
    /// <summary>
    /// Only the existence of this file is checked, by CheckForUserAbort; its content is never read.
    /// </summary>
    public const string WEB_ECS_ABORT_FILE = @"c:\norrimex\ecs\WebEcsAbort.velranex";
    
    public const string WEB_ECS_INFO_XML_TAG = "WebEcsInfo";
    
    public const string LOGIN_NAME_XML_TAG = "Login";
    
    public const string PASSWORD_XML_TAG = "Password";
    
    public const string SUBMITTER_ID_XML_TAG = "SubmitterId";

    public const string NEW_PASSWORD_XML_TAG = "NewPassword";

    public const string TRANSMIT_MODE_XML_TAG = "TransmitMode";

    public const string RUN_MODE_XML_TAG = "RunMode";

    public const string INTERFACE_MODE_XML_TAG = "InterfaceMode";
    
    public const string BATCH_TYPE_XML_TAG = "BatchType";
    
    public const string FILE_DOWNLOAD_TYPE_TAG = "FileTypes";
    
    public const string ALLOW_DELETE_XML_TAG = "EcsAllowDelete";
    
    public const string DOWNLOAD_FROM_XML_TAG = "DownloadFrom";
    
    public const string DOWNLOAD_THRU_XML_TAG = "DownloadThru";

    /// <summary>
    /// Created or overwritten as soon as an instance exists, through the XmlCaptureWriter field
    /// initializer.
    /// </summary>
    public const string WEB_ECS_CAPTURE_LOG = @"c:\norrimex\ecs\WebEcsCapture.velranex";
    
    /// <summary>
    /// Element name for every capture-log entry, timestamped or not.
    /// </summary>
    public const string CAPTURE_LOG_MESSAGE = "LogMessage";
    
    public const string WEBSITE_LOG_MESSAGE = "WebMessage";

    /// <summary>
    /// Grows by one StatusEntry per WriteStatusFile call.
    /// </summary>
    public const string WEB_ECS_STATUS_FILE = @"c:\norrimex\ecs\WebEcsStatus.velranex";
    
    public const string WEB_ECS_STATUS_ENTRY = "StatusEntry";
    
    public const string WEB_ECS_PASSWORD_CHANGE= "PasswordChange";
    
    public const string WEB_ECS_TRACKING_NUMBER = "TrackingNumber";

    /// <summary>
    /// Each ErrorEntry in this file holds ErrorType, the numeric code as text, and ErrorMessage.
    /// </summary>
    public const string WEB_ECS_ERROR_FILE = @"c:\norrimex\ecs\WebEcsError.velranex";

    public const string WEB_ECS_ERROR_ENTRY = "ErrorEntry";

    public const string WEB_ECS_ERROR_TYPE = "ErrorType";
    
    public const string WEB_ECS_ERROR_MESSAGE = "ErrorMessage";

    /// <summary>
    /// Holds at most one ActMessage, because WriteActivityFile writes only when this file is
    /// absent.
    /// </summary>
    public const string WEB_ECS_ACTIVITY_FILE = @"c:\norrimex\ecs\WebEcsActivity.velranex";

    public const string WEB_ECS_ACTIVITY_MESSAGE = "ActMessage";
    
    
    //
    // WebEcs Public Instantiations
    //
    public int iOsVersion;

    /// <summary>
    /// A single digit taken from the first character of the registry Version string. It stays 0 if
    /// InitializeIeSpecifics has not run or failed early, and then the IE7 certificate check
    /// returns false.
    /// </summary>
    public int iIeVersion;

    /// <summary>
    /// The last message passed to WriteActivityFile, recorded even when the activity file already
    /// exists. It is quoted in the user-abort error.
    /// </summary>
    public string sLastActivityMessage;

    /// <summary>
    /// Built by a field initializer, so constructing an instance opens the capture log at once. All
    /// logging methods share this one writer, and after a mode-2 call closes it, WriteState reads
    /// Closed and writes through it throw.
    /// </summary>
    public XmlTextWriter XmlCaptureWriter =
        new XmlTextWriter(WEB_ECS_CAPTURE_LOG, null);


    /// <summary>
    /// Every mode except 3 adds the bracketed local time, so modes 1 and 2 also log their message.
    /// Mode 1 only turns on indentation before that write, so it must be the first call for the
    /// whole log to be indented. Example: mode 0 with "Ready" writes a LogMessage element holding
    /// "[&lt;time&gt;] Ready".
    /// </summary>
    public void WriteCaptureFile(string sLogMessage, int iMode)
    {
        // Mode = 0, Capture element with timestamp
        // Mode = 1, Open file
        // Mode = 2, Close file
        // Mode = 3, Capture element without timestamp, for aborts and exceptions

        if (iMode == 1)
        {
            XmlCaptureWriter.Formatting = Formatting.Indented;
        }

        if (iMode == 3)
        {
            XmlCaptureWriter.WriteElementString(CAPTURE_LOG_MESSAGE, sLogMessage);
        }
        else
        {
            // Uses the current culture's long time pattern, so the stamp carries the time of day
            // but no date.
            string sTimestamp = "[" + DateTime.Now.ToLongTimeString() + "] ";
            XmlCaptureWriter.WriteElementString(CAPTURE_LOG_MESSAGE, sTimestamp + sLogMessage);
        }

        if (iMode == 2)
        {
            XmlCaptureWriter.Close();
        }
        else
        {
            // Flushing after each entry keeps the file current on disk while the writer stays open
            // between calls.
            XmlCaptureWriter.Flush();
        }
    }

    /// <summary>
    /// Logs the same text twice: without a timestamp in the capture log (mode 3), and as an
    /// EXCEPTION_ERROR entry in the error file. The text reads "Exception Error: &lt;context&gt;!
    /// &lt;exception message&gt;". A null exception throws here instead of being logged.
    /// </summary>
    public void WriteExceptionError(string sLogMessage, Exception exception)
    {

        WriteCaptureFile("Exception Error: " + sLogMessage + "! " + exception.Message, 3);
        WriteErrorFile("Exception Error: " + sLogMessage + "! " + exception.Message, EXCEPTION_ERROR);
    }

    /// <summary>
    /// Appends one StatusEntry element that wraps a single child named by sEntryType, with sEntry
    /// as its text. The first call creates the file. Later calls read the whole file into memory,
    /// recreate it, write the old text back with WriteRaw and add the new entry after it. Earlier
    /// entries are never parsed or changed.
    /// </summary>
    public void WriteStatusFile(string sEntryType, string sEntry)
    {
        XmlTextWriter statusWriter;
        if (!File.Exists(WEB_ECS_STATUS_FILE))
        {
            statusWriter = new XmlTextWriter(WEB_ECS_STATUS_FILE, null);
            statusWriter.Formatting = Formatting.Indented;

            statusWriter.WriteStartElement(WEB_ECS_STATUS_ENTRY);
            statusWriter.WriteElementString(sEntryType, sEntry);
            statusWriter.WriteEndElement();
            statusWriter.Close();
        }
        else
        {
            // The reader is closed before the writer reopens the same path, because the
            // XmlTextWriter constructor truncates the file it opens.
            StreamReader statusReader = new StreamReader(WEB_ECS_STATUS_FILE);
            string buffer = statusReader.ReadToEnd();
            statusReader.Close();

            statusWriter = new XmlTextWriter(WEB_ECS_STATUS_FILE, null);
            statusWriter.Formatting = Formatting.Indented;

            // WriteRaw copies the earlier content without escaping or checking, so the prior
            // entries come back unchanged as text.
            statusWriter.WriteRaw(buffer);
            statusWriter.WriteStartElement(WEB_ECS_STATUS_ENTRY);
            statusWriter.WriteElementString(sEntryType, sEntry);
            statusWriter.WriteEndElement();
            statusWriter.Close();
        }
    }
    
    /// <summary>
    /// Uses the same read-then-rewrite append as WriteStatusFile. Each ErrorEntry holds the numeric
    /// code and the message, for example iType 3 with "Cannot access ..." from the URL check.
    /// </summary>
    public void WriteErrorFile(string sMessage, int iType)
    {
        // Concatenating with an empty string turns the int into its decimal text, so 10 becomes
        // "10".
        string sErrorType = "" + iType;
        XmlTextWriter errorWriter;
        if (!File.Exists(WEB_ECS_ERROR_FILE))
        {
            errorWriter = new XmlTextWriter(WEB_ECS_ERROR_FILE, null);
            errorWriter.Formatting = Formatting.Indented;

            errorWriter.WriteStartElement(WEB_ECS_ERROR_ENTRY);
            errorWriter.WriteElementString(WEB_ECS_ERROR_TYPE, sErrorType);
            errorWriter.WriteElementString(WEB_ECS_ERROR_MESSAGE, sMessage);
            errorWriter.WriteEndElement();
            errorWriter.Close();
        }
        else
        {
            StreamReader errorReader = new StreamReader(WEB_ECS_ERROR_FILE);
            string buffer = errorReader.ReadToEnd();
            errorReader.Close();

            errorWriter = new XmlTextWriter(WEB_ECS_ERROR_FILE, null);
            errorWriter.Formatting = Formatting.Indented;

            errorWriter.WriteRaw(buffer);
            errorWriter.WriteStartElement(WEB_ECS_ERROR_ENTRY);
            errorWriter.WriteElementString(WEB_ECS_ERROR_TYPE, sErrorType);
            errorWriter.WriteElementString(WEB_ECS_ERROR_MESSAGE, sMessage);
            errorWriter.WriteEndElement();
            errorWriter.Close();
        }
    }

    /// <summary>
    /// Writes a single ActMessage element only when the activity file does not exist yet. While the
    /// file exists, calls leave it untouched and only record the message in sLastActivityMessage.
    /// If the write throws, the field keeps its previous message.
    /// </summary>
    public void WriteActivityFile(string sMessage)
    {
        try
        {
            if (!File.Exists(WEB_ECS_ACTIVITY_FILE))
            {
                XmlTextWriter activityWriter = new XmlTextWriter(WEB_ECS_ACTIVITY_FILE, null);
                activityWriter.Formatting = Formatting.Indented;

                activityWriter.WriteElementString(WEB_ECS_ACTIVITY_MESSAGE, sMessage);
                activityWriter.Close();
            }
            sLastActivityMessage = sMessage;
        }
        catch
        {
            // wait 1 sec and return, likely write conflict with c#
            Thread.Sleep(1000);
        }
    }
    
    /// <summary>
    /// Constructing a StreamWriter on a path creates or overwrites the file, so the done file
    /// always holds just the text Done.
    /// </summary>
    public void WriteDoneFile()
    {
        StreamWriter doneWriter = new StreamWriter(WEB_ECS_DONE_FILE);
        doneWriter.Write("Done");
        doneWriter.Close();
    }


    /// <summary>
    /// Reads iOsVersion, which only InitializeOsSpecifics sets, so this returns false until that
    /// check has accepted an XP system.
    /// </summary>
    public bool OsIsWindowsXp()
    {
        if (iOsVersion == WINDOWS_XP)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Like OsIsWindowsXp, this stays false until InitializeOsSpecifics has recorded a 6.x system.
    /// </summary>
    public bool OsIsWindowsVista()
    {
        if (iOsVersion == WINDOWS_VISTA)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Decides from Environment.OSVersion whether the run may continue. It returns true only for NT
    /// major 5 with a non-zero minor (recorded as XP) or NT major 6 (recorded as Vista). Every
    /// other case logs a reason and returns false, and only the named older systems also add an
    /// OS_VERSION_ERROR entry. Example: version 5.1 stores WINDOWS_XP, while 5.0 fails as Windows
    /// 2000.
    /// </summary>
    public bool InitializeOsSpecifics()
    {
        OperatingSystem operatingSystem = Environment.OSVersion;
        
        try
        {
            WriteCaptureFile("Checking Operating System specifics (XP SP2 or Vista is required)", 0);
            
            switch (operatingSystem.Platform)
            {
                case PlatformID.Win32Windows:
                    
                    // The 9x family is told apart by minor version: 0, 10 and 90 map to the three
                    // named systems. Any other minor ends in the default, with no error-file
                    // entry.
                    switch (operatingSystem.Version.Minor)
                    {
                        case 0:
                            WriteCaptureFile("Using Windows 95, this application cannot run with this Operating System", 0);
                            WriteErrorFile("This application does run with Windows 95. XP sp2 or later is needed", OS_VERSION_ERROR);
                            return false;
                            
                        case 10:
                            WriteCaptureFile("Using Windows 98, this application cannot run with this Operating System", 0);
                            WriteErrorFile("This application does run with Windows 98. XP sp2 or later is needed", OS_VERSION_ERROR);
                            return false;
                            
                        case 90:
                            WriteCaptureFile("Using Windows ME, this application cannot run with this Operating System", 0);
                            WriteErrorFile("This application does run with Windows ME. XP sp2 or later is needed", OS_VERSION_ERROR);
                            return false;
                            
                        default:
                            WriteCaptureFile("Could Not determine Operating System!", 0);
                            return false;
                    }

                case PlatformID.Win32NT:
                    
                    // NT systems are told apart by major version first; only major 5 also checks
                    // the minor.
                    switch (operatingSystem.Version.Major)
                    {
                        case 3:
                            WriteCaptureFile("Using Windows NT 3.51, this application cannot run with this Operating System", 0);
                            WriteErrorFile("This application does run with Windows NT 3.51. XP sp2 or later is needed", OS_VERSION_ERROR);
                            return false;
                            
                        case 4:
                            WriteCaptureFile("Using Windows NT 4.0, this application cannot run with this Operating System", 0);
                            WriteErrorFile("This application does run with Windows NT 4.0. XP sp2 or later is needed", OS_VERSION_ERROR);
                            return false;
                            
                        case 5:
                            // Minor 0 is the only 5.x value rejected, so 5.1 and 5.2 both count as
                            // XP.
                            if (operatingSystem.Version.Minor == 0)
                            {
                                WriteCaptureFile("Using Windows 2000, this application cannot run with this Operating System", 0);
                                WriteErrorFile("This application does run with Windows 2000. XP sp2 or later is needed", OS_VERSION_ERROR);
                                return false;
                            }
                            else
                            {
                                WriteCaptureFile("Using Windows XP", 0);
                                iOsVersion = WINDOWS_XP;
                                return true;
                            }
                            
                        // Any 6.x minor is accepted and recorded as Vista, and that later makes
                        // AddDownloadFileTypesToRegistry return without changes.
                        case 6:
                            WriteCaptureFile("Using Windows Vista", 0);
                            iOsVersion = WINDOWS_VISTA;
                            return true;
                            
                        // Majors above 6 or below 3 land here and fail without an error-file
                        // entry.
                        default:
                            WriteCaptureFile("Could Not determine Operating System!", 0);
                            return false;
                    }

                default:
                    WriteCaptureFile("Could Not determine Operating System!", 0);
                    return false;
            }//end of switch
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot set operating system specifics", exception);
            return false;
        }
    }

    /// <summary>
    /// Reads the Version string under HKLM Software\Microsoft\Internet Explorer and keeps only its
    /// first character as iIeVersion; below 6 it logs an IE_VERSION_ERROR and returns false. The
    /// key is opened writable, and a missing key or value makes a null dereference inside the try.
    /// That failure and an access failure are both logged through WriteExceptionError and return
    /// false.
    /// </summary>
    public bool InitializeIeSpecifics()
    {
        RegistryKey registryKeyForInternetExplorer = null;
        
        try
        {
            WriteCaptureFile("Checking Internet Explorer version (6 or later is required)", 0);

            registryKeyForInternetExplorer = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer", true);
            string ieVersion = (string)registryKeyForInternetExplorer.GetValue("Version");
            registryKeyForInternetExplorer.Close();

            // Example: a Version that begins "7." gives the substring "7" and iIeVersion 7. A
            // non-digit first character makes Convert throw, and the catch turns that into false.
            iIeVersion = Convert.ToInt32(ieVersion.Substring(0, 1));

            if (iIeVersion < 6)
            {
                WriteCaptureFile("Running Internet Explorer version " + iIeVersion + ", cannot use application", 0);
                WriteErrorFile("Internet Explorer 6 or later is needed to run this application", IE_VERSION_ERROR);
                return false;
            }
            else
            {
                WriteCaptureFile("Running Internet Explorer version " + iIeVersion + "", 0);
                return true;
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot check IE version", exception);
            return false;
        }
        finally
        {
            // Covers the path where an exception skips the Close call inside the try.
            if (registryKeyForInternetExplorer != null)
            {
               registryKeyForInternetExplorer.Close();
            }
        }
   }

    /// <summary>
    /// For each type in the list, makes sure both HKCR\&lt;type&gt; and
    /// HKLM\Software\Classes\&lt;type&gt; exist, creating any missing key with a fixed default
    /// value. Existing keys are only opened and closed, never changed. It returns at once when
    /// iOsVersion is WINDOWS_VISTA, so InitializeOsSpecifics should run first. A null list or any
    /// registry failure stops the remaining entries and is logged, not rethrown.
    /// </summary>
    public void AddDownloadFileTypesToRegistry(string[] sDownloadTypeList)
    {
        if (iOsVersion == WINDOWS_VISTA)
        {
            return;
        }
        
        RegistryKey registryKeyForClasses = null;
        RegistryKey registryKeyForExtension = null;
        
        try
        {
            WriteCaptureFile("Adding download file types to Windows registry", 0);
            
            foreach(string sDownloadType in sDownloadTypeList)
            {
                // A null element ends the loop, so the array may be larger than the number of
                // types, with null slots at the end. Entries after the first null are ignored.
                if (sDownloadType == null)
                {
                    break;
                }
                
                string sRecognizedFileTypeKey = sDownloadType;
                
                // OpenSubKey returns null when the key is absent, and that null selects the create
                // branch below.
                registryKeyForClasses
                    = Registry.ClassesRoot.OpenSubKey(
                                                    sRecognizedFileTypeKey, true);
                
                if (registryKeyForClasses == null)
                {
                    WriteCaptureFile("Setting file extension '" + sDownloadType
                                + "' as a recognized file type in the Windows registry", 0);
                    
                    registryKeyForClasses
                        = Registry.ClassesRoot.CreateSubKey(
                                                    sRecognizedFileTypeKey);

                    // An empty value name sets the key's default value, which holds the class the
                    // extension is tied to.
                    registryKeyForClasses.SetValue("", "WordPad.Document.1");
                }
                // Each key is closed at the end of its pass. The variables are reused, so the
                // finally block only sees the keys opened last.
                registryKeyForClasses.Close();

                // The same default value is also set under the machine-wide Software\Classes path.
                // That key is checked and created separately from the first one.
                string sClassesFileTypeKey
                    = @"Software\Classes\" + sDownloadType;
                
                registryKeyForExtension
                    = Registry.LocalMachine.OpenSubKey(
                                                    sClassesFileTypeKey, true);

                if (registryKeyForExtension == null)
                {
                    WriteCaptureFile("Setting file extension '" + sDownloadType
                                + "' as a recognized file type in the Windows registry", 0);

                    registryKeyForExtension
                        = Registry.LocalMachine.CreateSubKey(
                                                        sClassesFileTypeKey);

                    registryKeyForExtension.SetValue("", "WordPad.Document.1");
                }
                registryKeyForExtension.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot add download file types to Windows registry", exception);
        }
        finally
        {
            if (registryKeyForClasses != null)
            {
               registryKeyForClasses.Close();
            }
            if (registryKeyForExtension != null)
            {
               registryKeyForExtension.Close();
            }
        }
    }

    /// <summary>
    /// Points the per-user Internet Explorer "Download Directory" value at sDirectory, overwriting
    /// any earlier value. If the key is absent, OpenSubKey returns null, and the resulting
    /// exception from SetValue is logged, not rethrown.
    /// </summary>
    public void SetDownloadDirectoryInRegistry(string sDirectory)
    {
        RegistryKey registryKeyForDownload = null;
        
        try
        {
            WriteCaptureFile("Setting download directory in Windows registry", 0);

            registryKeyForDownload
                = Registry.CurrentUser.OpenSubKey(
                                            @"Software\Microsoft\Internet Explorer",
                                            true);
            
            registryKeyForDownload.SetValue("Download Directory", sDirectory);
            
            registryKeyForDownload.Close();
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot set download directory in Windows registry", exception);
        }
        finally
        {
            if (registryKeyForDownload != null)
            {
                registryKeyForDownload.Close();
            }
        }
    }

    public void SetWebsiteAsTrustedSiteInRegistry(string sHost, string sDomain)
    {
        RegistryKey registryKeyForZoneMap = null;
        RegistryKey registryKeyForHostname = null;

        try
        {
            WriteCaptureFile("Setting website as trusted site in Windows registry", 0);
            WriteCaptureFile("Using host and domain for site https://" + sHost + "." + sDomain, 0);

            registryKeyForZoneMap
                = Registry.CurrentUser.OpenSubKey(
                                            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain,
                                            true);

            
            // The domain key is created and closed at once; only its existence matters, since the
            // host key below is opened by its full path.
            if (registryKeyForZoneMap == null)
            {
                registryKeyForZoneMap
                    = Registry.CurrentUser.CreateSubKey(
                                                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain);

                registryKeyForZoneMap.Close();
            }

            registryKeyForHostname
                = Registry.CurrentUser.OpenSubKey(
                                            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain + @"\" + sHost,
                                            true);


            if (registryKeyForHostname == null)
            {
                registryKeyForHostname
                    = Registry.CurrentUser.CreateSubKey(
                                                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + sDomain + @"\" + sHost);

                // Passing an int stores a DWORD. The value name is the URL scheme the zone rule
                // applies to, and 2 is the same zone number DisableIePopupBlocker changes.
                registryKeyForHostname.SetValue("https", 2);
                
                registryKeyForHostname.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot set website as a trusted site in Windows registry", exception);
        }
        finally
        {
            if (registryKeyForZoneMap != null)
            {
                registryKeyForZoneMap.Close();
            }
            if (registryKeyForHostname != null)
            {
                registryKeyForHostname.Close();
            }
        }
    }

    /// <summary>
    /// Adds sAllowedUrl as a value name with data 0 under the per-user pop-up Allow key, only when
    /// that key already exists and the URL is not yet listed. An existing entry keeps its data.
    /// When the Allow key is absent, nothing is created and no failure is logged.
    /// </summary>
    public void SetUrlAsAllowedSiteInRegistry(string sAllowedUrl)
    {
        RegistryKey registryKey = null;
        
        try
        {
            WriteCaptureFile("Setting URL " + sAllowedUrl + " as a trusted site, allowed to have pop-ups", 0);

            registryKey
                = Registry.CurrentUser.OpenSubKey(
                                    @"Software\Microsoft\Internet Explorer\New Windows\Allow",
                                    true);
            
            if (registryKey != null)
            {
                if (registryKey.GetValue(sAllowedUrl) == null)
                {
                    registryKey.SetValue(sAllowedUrl, 0);
                }
                registryKey.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Setting URL " + sAllowedUrl + " as a trusted site, allowed to have pop-ups", exception);
        }
        finally
        {
            if (registryKey != null)
            {
               registryKey.Close();
            }
        }
    }

    /// <summary>
    /// Sets the per-user ProxyHttp1.1 value to 1 in Internet Settings, overwriting any earlier
    /// value. A missing Internet Settings key means nothing is written and nothing is reported.
    /// </summary>
    public void EnableIeProxySettingsInRegistry()
    {
        RegistryKey registryKey = null;
        
        try
        {
            WriteCaptureFile("Setting enabling IE proxy settings in registry", 0);

            registryKey
                = Registry.CurrentUser.OpenSubKey(
                                            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                                            true);

            if (registryKey != null)
            {
                registryKey.SetValue("ProxyHttp1.1", 1);
                
                registryKey.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot enable IE proxy settings in registry", exception);
        }
        finally
        {
            if (registryKey != null)
            {
               registryKey.Close();
            }
        }
    }

    /// <summary>
    /// Writes no capture entry on success, unlike the other registry helpers here. It changes the
    /// registry only when NdisWan\Parameters exists but has no Protocols subkey: it then creates
    /// Protocols\0 and stores three fixed values in it. If Protocols already exists, whatever it
    /// holds, nothing is written.
    /// </summary>
    public void SetOptimalMtuForVpnPptpInRegistry()
    {
        RegistryKey registryKeyForNdiswan = null;
        RegistryKey registryKeyForProtocols = null;
        RegistryKey registryKeyForZero = null;
        
        try
        {
            registryKeyForNdiswan
                = Registry.LocalMachine.OpenSubKey(
                                "SYSTEM\\CurrentControlSet\\Services\\NdisWan\\Parameters",
                                true);

            if (registryKeyForNdiswan != null)
            {
                registryKeyForProtocols
                    = Registry.LocalMachine.OpenSubKey(
                                "SYSTEM\\CurrentControlSet\\Services\\NdisWan\\Parameters\\Protocols",
                                true);

                if (registryKeyForProtocols == null)
                {
                    // Protocols is created through the Parameters handle. Its 0 subkey is created
                    // and closed at once, then reopened by absolute path for writing the values.
                    registryKeyForProtocols = registryKeyForNdiswan.CreateSubKey("Protocols");
                    registryKeyForProtocols.CreateSubKey("0").Close();

                    registryKeyForZero
                        = Registry.LocalMachine.OpenSubKey(
                                    "SYSTEM\\CurrentControlSet\\Services\\NdisWan\\Parameters\\Protocols\\0",
                                    true);
                    
                    registryKeyForZero.SetValue("PPPProtocolType", 33);
                    registryKeyForZero.SetValue("ProtocolMTU", 1480);
                    registryKeyForZero.SetValue("ProtocolType", 0x800);

                    registryKeyForZero.Close();
                    registryKeyForProtocols.Close();
                }
                registryKeyForNdiswan.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot set optimal MTU for VPN PPTP in registry", exception);
        }
        finally
        {
            if (registryKeyForNdiswan != null)
            {
               registryKeyForNdiswan.Close();
            }
            if (registryKeyForProtocols != null)
            {
               registryKeyForProtocols.Close();
            }
            if (registryKeyForZero != null)
            {
               registryKeyForZero.Close();
            }
        }
    }
    
    /// <summary>
    /// Sets SyncMode5 to 4 under the per-user Internet Settings key, overwriting any earlier value.
    /// As in the other helpers, a missing key skips the write without a log entry.
    /// </summary>
    public void SetSyncMode5InRegistry()
    {
        RegistryKey registryKey = null;
        
        try
        {
            WriteCaptureFile("Setting IE SyncMode5 to always check for newer web pages", 0);

            registryKey
                = Registry.CurrentUser.OpenSubKey(
                                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                                    true);
            
            if (registryKey != null)
            {
                registryKey.SetValue("SyncMode5", 4);
                registryKey.Close();
            }

        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot set IE SyncMode5 to always check for newer versions of stored pages", exception);
        }
        finally
        {
            if (registryKey != null)
            {
               registryKey.Close();
            }
        }
    }
    
    /// <summary>
    /// Sets value 1809 to 3 under per-user zone key 2, the zone number the trusted-site entries
    /// receive; the log describes this as turning the pop-up blocker off. Existing data for that
    /// value is overwritten, and a missing zone key skips the write.
    /// </summary>
    public void DisableIePopupBlocker()
    {
        RegistryKey registryKey = null;
        
        try
        {
            WriteCaptureFile("Disabling IE pop-up blocker", 0);

            registryKey
                = Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2",
                            true);
            
            if (registryKey != null)
            {
                registryKey.SetValue("1809", 3);
                registryKey.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot disable IE pop-up blocker", exception);
        }
        finally
        {
            if (registryKey != null)
            {
               registryKey.Close();
            }
        }
    }

    /// <summary>
    /// Sets the PerfProc "Disable Performance Counters" value to 0, but only when the value is
    /// already present, so a machine without it is left alone. An exception from opening the HKLM
    /// key for writing is logged.
    /// </summary>
    public void EnableProcessPerformanceCounter()
    {
        RegistryKey registryKey = null;
        
        try
        {
            WriteCaptureFile("Enabling the process performance counter", 0);
            
            registryKey
                = Registry.LocalMachine.OpenSubKey(
                                "SYSTEM\\CurrentControlSet\\Services\\PerfProc\\Performance",
                                true);
            
            if (registryKey != null)
            {
                if (registryKey.GetValue("Disable Performance Counters") != null)
                {
                    registryKey.SetValue("Disable Performance Counters", 0);
                }
                registryKey.Close();
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot enable process performance counter", exception);
        }
        finally
        {
            if (registryKey != null)
            {
               registryKey.Close();
            }
        }
    }

    // IE7
    public bool CheckForIe7SecurityCertificateError(IeDriver ieDriver)
    {
        // Returns true only when ieDriver.CheckPageForError finds the certificate warning
        // sentence, after logging a URL_ACCESS_ERROR and pausing one second. IE below 7, including
        // an iIeVersion still 0, returns false without checking the page. An exception also yields
        // false.
        try
        {
            if (iIeVersion < 7)
            {
                return false;
            }

            // The match depends on this exact sentence, as passed to CheckPageForError.
            string sErrorText = "There is a problem with this website's security certificate.";
        
            WriteCaptureFile("Checking for security certification error page", 0);
            if (ieDriver.CheckPageForError(sErrorText))
            {
                WriteCaptureFile("Certification error page seen, cannot continue to website", 0);
                WriteErrorFile("The website's security certificate could not be verified!", URL_ACCESS_ERROR);
                
                Thread.Sleep(1000);
                return true;
            }
            WriteCaptureFile("Certification error page not seen", 0);
            return false;
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot check for certificate error", exception);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the page holds the not-retrieved message, after an error-file entry naming
    /// sUrl and an activity message. Both outcomes update the activity record and wait one second
    /// before returning. An exception returns false, the same value as a retrieved page.
    /// </summary>
    public bool CheckForUrlNotRetrievedError(IeDriver ieDriver, string sUrl)
    {
        try
        {
            string sErrorText = "The requested URL could not be retrieved";
            if (ieDriver.CheckPageForError(sErrorText))
            {
                WriteErrorFile("Cannot access '" + sUrl + "' !", URL_ACCESS_ERROR);
                // Because WriteActivityFile only writes when its file is absent, this may change
                // only sLastActivityMessage, which a later abort quotes.
                WriteActivityFile("The URL could not be retrieved!");
                
                WriteCaptureFile("The URL could not be retrieved, Cannot connect to the Website", 0);

                Thread.Sleep(1000);
                return true;
            }
            
            WriteActivityFile("The URL was retrieved");

            WriteCaptureFile("The URL was retrieved", 0);
            Thread.Sleep(1000);
            return false;
        }
        catch (Exception exception)
        {
            WriteExceptionError("Cannot check URL retrieval", exception);
            return false;
        }
    }

    /// <summary>
    /// Deletes every file directly in sDirectory, leaving subdirectories and their contents alone,
    /// and returns true when all deletions succeed. The first failure, such as a locked file or a
    /// missing directory, stops the loop with earlier files already gone, and the method returns
    /// false after logging.
    /// </summary>
    public bool EmptyFolderOfAllFiles(string sDirectory)
    {
        try
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(sDirectory);
            FileInfo[] fileInformation = directoryInfo.GetFiles("*");

            // This entry is written after GetFiles, so a missing directory shows up only as the
            // exception entry.
            WriteCaptureFile("Emptying directory " + sDirectory + " of all files", 0);

            foreach (FileInfo fileInfo in fileInformation)
            {
                fileInfo.Delete();
            }
            
            return true;
        }
        catch (Exception exception)
        {
            WriteExceptionError("EmptyFolderOfAllFiles() failed", exception);
            return false;
        }
    }

    /// <summary>
    /// Fills sDateRange from index 0 with one text date per day from sDownloadFrom through
    /// sDownloadThru, both given as month-day-year digits. iFormatMode 1 gives MM-DD-YYYY; any
    /// other mode gives slash-separated text with the day's leading zero dropped. At most 500 slots
    /// are filled, and the caller's array must be long enough, because an index past its end throws
    /// and is only logged.
    /// </summary>
    public void GenerateDownloadDateRange(string sDownloadFrom, string sDownloadThru, string[] sDateRange, int iFormatMode)
    {
        try
        {
            WriteCaptureFile("Using date range for file download from '" + sDownloadFrom + "' to '" + sDownloadThru + "'", 0);
            
            // Parsing to int drops a leading zero, so months 1 to 9 become 7-digit numbers and
            // months 10 to 12 stay 8 digits; the length tests below depend on this.
            int iDownloadFrom = Convert.ToInt32(sDownloadFrom);
            int iDownloadThru = Convert.ToInt32(sDownloadThru);
            // The encoded numbers are not ordered across years: with From in December and Thru in
            // a later January, 1215YYYY is larger than 115YYYY. In that case the flag suppresses
            // the end test until the December 31 rollover clears it.
            bool bMonthReset = false;
            if (iDownloadFrom > iDownloadThru)
            {
                bMonthReset = true;
            }

            // Each pass handles one day and writes slot i, so the loop bound also caps the list at
            // 500 dates.
            for (int i = 0; i < 500; i++)
            {
                WriteCaptureFile("Date counter is '" + iDownloadFrom, 0);
                // The end test runs before formatting, so sDownloadThru itself is included. The
                // comparison is numeric on the encoded value, which orders days correctly within
                // one year.
                if (bMonthReset == false)
                {
                    if (iDownloadFrom > iDownloadThru)
                    {
                        WriteCaptureFile("Max date counter is " + iDownloadFrom + " search array complete", 0);
                        break;
                    }
                }

                string sConvertedDate = Convert.ToString(iDownloadFrom, 10);
                // Any length other than 7 or 8 keeps these defaults and writes no slot.
                // DaysInMonth below then rejects month 0, and the exception ends the generation.
                string sMonth = "00";
                string sDay = "00";
                string sYear = "0000";
                // A 7-digit value has a one-digit month. Mode 1 adds the leading zero back, while
                // other modes keep one digit: 115YYYY gives 01-15-YYYY in mode 1 and 1/15/YYYY
                // otherwise.
                if (sConvertedDate.Length == 7)
                {
                    if (iFormatMode == 1)
                    {
                        sMonth = sConvertedDate.Substring(0, 1);
                        sDay = sConvertedDate.Substring(1, 2);
                        sYear = sConvertedDate.Substring(3, 4);
                        sDateRange[i] = "0" + sMonth + "-" + sDay + "-" + sYear;
                    }
                    else
                    {
                        sMonth = sConvertedDate.Substring(0, 1);
                        sDay = sConvertedDate.Substring(1, 2);
                        if (sDay.StartsWith("0"))
                        {
                            sDay = sDay.Remove(0, 1);
                        }
                        sYear = sConvertedDate.Substring(3, 4);
                        sDateRange[i] = sMonth + "/" + sDay + "/" + sYear;
                    }
                    WriteCaptureFile("Added date '" + sDateRange[i] + "' to the search array", 0);
                }
                else if (sConvertedDate.Length == 8)
                {
                    // The 8-digit branch covers months 10 to 12 and splits the digits two, two and
                    // four.
                    if (iFormatMode == 1)
                    {
                        sMonth = sConvertedDate.Substring(0, 2);
                        sDay = sConvertedDate.Substring(2, 2);
                        sYear = sConvertedDate.Substring(4, 4);
                        sDateRange[i] = sMonth + "-" + sDay + "-" + sYear;
                    }
                    else
                    {
                        sMonth = sConvertedDate.Substring(0, 2);
                        sDay = sConvertedDate.Substring(2, 2);
                        if (sDay.StartsWith("0"))
                        {
                            sDay = sDay.Remove(0, 1);
                        }
                        sYear = sConvertedDate.Substring(4, 4);
                        sDateRange[i] = sMonth + "/" + sDay + "/" + sYear;
                    }
                    WriteCaptureFile("Added date '" + sDateRange[i] + "' to the search array", 0);
                }

                // December 31 rolls to January 1 of the next year. For 1231YYYY, adding 1 raises
                // the year, subtracting 11000000 sets month 1 and subtracting 300000 sets day 01,
                // which gives 101 followed by the new year.
                if (sMonth.Equals("12") && sDay.Equals("31"))
                {
                    iDownloadFrom += 1;
                    iDownloadFrom -= 11000000;
                    iDownloadFrom -= 300000;
                    
                    // Clearing the flag here turns the end test back on once the range has crossed
                    // into the Thru year.
                    bMonthReset = false;
                }
                else if (Convert.ToInt32(sDay) >= DateTime.DaysInMonth(Convert.ToInt32(sYear), Convert.ToInt32(sMonth)))
                {
                    // On the last day of any other month, adding 1000000 moves to the next month
                    // and subtracting (day-1)*10000 sets day 1. Example: 131YYYY becomes 231YYYY,
                    // then 201YYYY. DaysInMonth uses the parsed year, so February ends at 28 or
                    // 29, and any day past the month's length also rolls over.
                    iDownloadFrom += 1000000;
                    iDownloadFrom -= (Convert.ToInt32(sDay) - 1) * 10000;
                }
                else 
                {
                    // Any other day adds 10000, the weight of the day digits, so the value moves
                    // to the next day.
                    iDownloadFrom += 10000;
                }
            } 
        }
        catch (Exception exception)
        {
            WriteExceptionError("GenerateDownloadDateRange() failed", exception);
        }
    }

    /// <summary>
    /// Polls the download directory once a second until it holds at least iFilesDownloaded + 1
    /// files, then returns the new count. The count includes every file in the folder, so the
    /// folder should hold only downloads. Twenty polls without progress end the wait, returning
    /// iFilesDownloaded unchanged. Example: with 2 files counted, a folder reaching 3 returns 3,
    /// and one jumping to 5 returns 5 as an overrun.
    /// </summary>
    public int  WaitForFileDownload(DialogControl dialogControl, string sDownloadDirectory, int iFilesDownloaded)
    {
        int iWaitCounter = 0;
        
        WriteCaptureFile("Waiting for file download of file #" + (iFilesDownloaded + 1), 0);
        
        WriteCaptureFile("Waiting for file download dialog", 0);

        // This first listing is only logged; progress is judged against iFilesDownloaded, not
        // against this count.
        DirectoryInfo directoryInfo = new DirectoryInfo(sDownloadDirectory);
        FileInfo[] fileInformation = directoryInfo.GetFiles("*.*");

        WriteCaptureFile("Files in download directory: " + fileInformation.Length, 0);
        
        while (iWaitCounter < 20)
        {
            Thread.Sleep(1000);

            DirectoryInfo directoryStatusInfo = new DirectoryInfo(sDownloadDirectory);
            FileInfo[] fileStatusInformation = directoryStatusInfo.GetFiles("*.*");

            // Each seen flag restarts the 20-poll budget and is then cleared, so one sighting
            // counts only once. A download that passes through all three dialogs can therefore
            // take well over 20 seconds in total.
            if (dialogControl.FileDownloadDialogSeen)
            {
                iWaitCounter = 0;
                WriteCaptureFile("File Download dialog seen, waiting for Save As dialog", 0);
                dialogControl.FileDownloadDialogSeen = false;
            }
            if (dialogControl.SaveFileAsDialogSeen)
            {
                iWaitCounter = 0;
                WriteCaptureFile("Save As dialog seen, waiting for Download Complete dialog", 0);
                dialogControl.SaveFileAsDialogSeen = false;
            }
            if (dialogControl.DownloadCompleteDialogSeen)
            {
                iWaitCounter = 0;
                WriteCaptureFile("Download Complete dialog seen, waiting for new file", 0);
                dialogControl.DownloadCompleteDialogSeen = false;
            }

            if (fileStatusInformation.Length == iFilesDownloaded + 1)
            {
                WriteCaptureFile("File #" + (iFilesDownloaded + 1) + " downloaded", 0);

                iFilesDownloaded = fileStatusInformation.Length;
                
                return iFilesDownloaded;
            }
            
            if (fileStatusInformation.Length > iFilesDownloaded + 1)
            {
                WriteCaptureFile("File count overrun, download count: " 
                            + iFilesDownloaded + ", Files in directory: "
                            + fileStatusInformation.Length + "", 0);

                iFilesDownloaded = fileStatusInformation.Length;

                return iFilesDownloaded;
            }
            
            iWaitCounter++;
        }

        WriteCaptureFile("Time out waiting for download process", 0);
        
        return iFilesDownloaded;
    }

    /// <summary>
    /// Returns true if any file name in the directory starts with sFileName, so a prefix is enough:
    /// "report" also matches "report (1).csv". Unlike most methods here, it has no try, so an
    /// exception for a missing directory reaches the caller.
    /// </summary>
    public bool CheckIfFileDownloaded(string sDownloadDirectory, string sFileName)
    {
        DirectoryInfo directoryInfo = new DirectoryInfo(sDownloadDirectory);
        FileInfo[] fileInformation = directoryInfo.GetFiles("*");
        
        foreach (FileInfo fileInfo in fileInformation)
        {
            if (fileInfo.Name.StartsWith(sFileName))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shows the browser only when the fixed debug marker file exists and hides it otherwise, so
    /// visibility can be switched by creating or deleting that file before the call.
    /// </summary>
    public void CheckIfAndMakeIeVisible(IeDriver ieDriver)
    {
        try
        {
            if (File.Exists(@"c:\norrimex\ccsdebugecs.velranex"))
            {
                ieDriver.MakeVisible(true);
            }
            else
            {
                ieDriver.MakeVisible(false);
            }
        }
        catch (Exception exception)
        {
            WriteExceptionError("CheckIfAndMakeIeVisible() failed", exception);
        }
    }

    /// <summary>
    /// Ends the whole process when the abort file exists. It closes the capture log with a final
    /// timestamped entry, records a USER_ABORT_ERROR that quotes sLastActivityMessage, writes the
    /// done file, quits the browser and calls NativeWin32.ExitProcess(0). When the file is absent,
    /// the call has no effect.
    /// </summary>
    public void CheckForUserAbort(IeDriver ieDriver)
    {
        try
        {
            if (File.Exists(WEB_ECS_ABORT_FILE))
            {
                // A retry finds the capture log already closed by the first attempt.
                if (XmlCaptureWriter.WriteState != WriteState.Closed)
                {
                    WriteCaptureFile("Aborting Web ECS Agent!", 2);
                }
                // sLastActivityMessage is null before the first WriteActivityFile call, and a null
                // joins the text as empty.
                WriteErrorFile("Web ECS aborted while " + sLastActivityMessage + "!", USER_ABORT_ERROR);
                // The done file is written before the browser quits, so it exists even if the quit
                // step throws.
                WriteDoneFile();

                ieDriver.Quit();
                NativeWin32.ExitProcess(0);
            }
        }
        catch (Exception exception)
        {
            // Once the abort has closed the capture log, the failure goes to the error file alone
            // and the caller's next check retries, so a step that keeps failing does not recurse.
            if (XmlCaptureWriter.WriteState == WriteState.Closed)
            {
                WriteErrorFile("Exception Error: CheckForUserAbort() failed! " + exception.Message, EXCEPTION_ERROR);
                return;
            }
            WriteExceptionError("CheckForUserAbort() failed", exception);
            // After any other failure the check is simply retried by calling itself again.
            CheckForUserAbort(ieDriver);
        }
    }
}
}
