/*
 * Holds every site-specific value the agent uses: page addresses, host and domain, the upload
 * folder, form field names, page titles and on-page messages. Each public field starts with a
 * default. InitializeWebScript can replace any of them from an XML script file whose element names
 * match the tag constants. Fields without a matching element in the file keep their defaults, and
 * ImmOhioMain reads the fields directly.
 */
using System.IO;
using System.Xml;

namespace AutoWeb
{
    public class WebScript
    {
        /// <summary>
        /// A fixed path rather than a value from the startup file; InitializeWebScript always reads
        /// from this location.
        /// </summary>
        private const string AUTO_WEB_IMM_OHIO_SCRIPT_FILE = @"c:\norrimex\ecs\AutoWebImmOhio\ImmOhioScript.ccs";

        #region XML Tags

        /// <summary>
        /// Tag names are compared to element names with ordinal, case-sensitive equality. A script
        /// element must be spelled exactly like its constant, including the mixed case of
        /// UPloadFileEmailEditBox.
        /// </summary>
        private const string SCRIPT_VERSION = "ScriptVersion";
        
        private const string IMPACT_SIIS_URL_LOGIN = "ImpactSiisUrlLogin";
        private const string IMPACT_SIIS_URL_HOME = "ImpactSiisUrlHome";
        private const string IMPACT_SIIS_URL_UPLOAD = "ImpactSiisUrlUpload";
        private const string IMPACT_SIIS_HOST = "ImpactSiisHost";
        private const string IMPACT_SIIS_DOMAIN = "ImpactSiisDomain";

        /// <summary>
        /// The value for this tag replaces the folder that ImmOhioMain creates and lists files
        /// from.
        /// </summary>
        private const string UPLOAD_DIRECTORY = "UploadDirectory";
      
        /// <summary>
        /// UsernameBlankMessage and PasswordBlankMessage have no branch in ProcessXmlElement, so
        /// script elements with these names change nothing.
        /// </summary>
        private const string LOGIN_FORM = "LoginForm";
        private const string USER_ID_EDIT_BOX = "UserIdEditBox";
        private const string PASSWORD_EDIT_BOX = "PasswordEditBox";
        private const string LOGIN_BUTTON = "LoginButton";
        private const string USERNAME_BLANK_MESSAGE = "UsernameBlankMessage";
        private const string PASSWORD_BLANK_MESSAGE = "PasswordBlankMessage";

        private const string HOME_PAGE_TITLE = "HomePageTitle";

        private const string UPLOAD_LINK = "UploadLink";
        private const string UPLOAD_PAGE_TITLE = "UploadPageTitle";
        private const string UPLOAD_FILE_EDIT_BOX = "UploadFileEditBox";
        private const string UPLOAD_FILE_EMAIL_EDIT_BOX = "UPloadFileEmailEditBox";
        private const string UPLOAD_FILE_BUTTON = "UploadFileButton";
        private const string UPLOAD_SUCCESS_MESSAGE = "UploadSuccessMessage";
        private const string UPLOAD_FAILURE_FILE_MESSAGE = "UploadFailureFileMessage";
        private const string UPLOAD_FAILURE_EMAIL_MESSAGE = "UploadFailureEmailMessage";

        private const string LOGOUT_LINK = "LogoutLink";
        #endregion

        #region Content Variables
        /// <summary>
        /// Keeps "0" unless the script file has a ScriptVersion element.
        /// </summary>
        public string sVersion = "0";
     
        public string sImpactSiisUrlLogin = "https://odhgateway.odh.ohio.gov/Impact/Default.aspx";
        public string sImpactSiisUrlHome = "https://odhgateway.odh.ohio.gov/Impact/Home/Default.aspx";
        public string sImpactSiisUrlUpload = "https://odhgateway.odh.ohio.gov/Impact/DataUpload/FileUpload.aspx";
        /// <summary>
        /// Host and domain are kept apart from the URLs above; ImmOhioMain passes these two to its
        /// site setup call during startup.
        /// </summary>
        public string sImpactSiisHost = "www";
        public string sImpactSiisDomain = "impactsiis.org";
        /// <summary>
        /// The trailing backslash is accepted as written by Directory.CreateDirectory and
        /// DirectoryInfo, which ImmOhioMain calls with this value.
        /// </summary>
        public string sUploadDirectory = @"c:\norrimex\ecs\AutoWebImmOhio\Upload\";
        public string sLoginForm = "form1";
        /// <summary>
        /// The edit box and button values are passed to ieDriver's edit box and click methods, so
        /// they must match the names the site's form uses.
        /// </summary>
        public string sUserIdEditBox = "ctl00$txtUserName";
        public string sPasswordEditBox = "ctl00$txtPassword";
        public string sLoginButton = "ctl00$btnLogin";
        /// <summary>
        /// Page titles are matched as case-insensitive substrings of the browser location, so a
        /// shorter part of a title would also match.
        /// </summary>
        public string sHomePageTitle = "IMPACT Statewide Immunization System: Home";
        public string sUploadLink = "Upload";
        public string sUploadPageTitle = "IMPACT Statewide Immunization System: Upload";
        public string sUploadFileEditBox = "ctl00$phMainContent$ulUploader";
        public string sUploadFileEmailEditBox = "ctl00$phMainContent$txtRejectionEmail";
        public string sUploadFileButton = "ctl00$phMainContent$btnUpload";
        /// <summary>
        /// CheckPageForMessage searches the page for these three texts, success first. If the
        /// site's wording changes and these values do not, no message is found, and each file is
        /// reported as unconfirmed after about a minute.
        /// </summary>
        public string sUploadSuccessMessage = "Your file has been successfully uploaded.";
        public string sUploadFailureFileMessage = "File to upload is required.";
        public string sUploadFailureEmailMessage = "You must supply an email address.";
        public string sLogoutLink = "Logout";
        #endregion

        /// <summary>
        /// Replaces defaults with values from the script file. The first Read skips the leading
        /// node, and each start element after it is passed on. The reader is closed even when
        /// reading throws, and a missing file makes the first Read throw.
        /// </summary>
        public void InitializeWebScript()
        {
            XmlTextReader xtrReader = new XmlTextReader(AUTO_WEB_IMM_OHIO_SCRIPT_FILE);
            // As in the startup reader, a null resolver means external DTDs and entities are not
            // fetched.
            xtrReader.XmlResolver = null;

            try
            {
                // Steps past the leading node so that the loop below starts on the first node
                // after it.
                xtrReader.Read();
                while (xtrReader.Read())
                {
                    if (xtrReader.IsStartElement())
                    {
                        ProcessXmlElement(xtrReader);
                    }
                }
            }
            finally
            {
                xtrReader.Close();
            }
        }

        /// <summary>
        /// Checks the current element name against each tag constant in turn. On a match, Read
        /// moves from the start tag onto its content, and ReadString collects the text up to the
        /// next markup as the field's new value. With one text child per element, the reader then
        /// rests on that element's end tag, whose name matches none of the later constants.
        /// </summary>
        public void ProcessXmlElement(XmlTextReader xtrReader)
        {
            if (xtrReader.Name == SCRIPT_VERSION)
            {
                xtrReader.Read();
                sVersion = xtrReader.ReadString();
            }

            if (xtrReader.Name == IMPACT_SIIS_URL_LOGIN)
            {
                xtrReader.Read();
                sImpactSiisUrlLogin = xtrReader.ReadString();
            }

            if (xtrReader.Name == IMPACT_SIIS_URL_HOME)
            {
                xtrReader.Read();
                sImpactSiisUrlHome = xtrReader.ReadString();
            }

            if (xtrReader.Name == IMPACT_SIIS_URL_UPLOAD)
            {
                xtrReader.Read();
                sImpactSiisUrlUpload = xtrReader.ReadString();
            }

            if (xtrReader.Name == IMPACT_SIIS_HOST)
            {
                xtrReader.Read();
                sImpactSiisHost = xtrReader.ReadString();
            }

            if (xtrReader.Name == IMPACT_SIIS_DOMAIN)
            {
                xtrReader.Read();
                sImpactSiisDomain = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_LINK)
            {
                xtrReader.Read();
                sUploadLink = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_DIRECTORY)
            {
                xtrReader.Read();
                sUploadDirectory = xtrReader.ReadString();
            }

            if (xtrReader.Name == LOGIN_FORM)
            {
                xtrReader.Read();
                sLoginForm = xtrReader.ReadString();
            }

            if (xtrReader.Name == USER_ID_EDIT_BOX)
            {
                xtrReader.Read();
                sUserIdEditBox = xtrReader.ReadString();
            }

            if (xtrReader.Name == PASSWORD_EDIT_BOX)
            {
                xtrReader.Read();
                sPasswordEditBox = xtrReader.ReadString();
            }

            if (xtrReader.Name == LOGIN_BUTTON)
            {
                xtrReader.Read();
                sLoginButton = xtrReader.ReadString();
            }

            if (xtrReader.Name == HOME_PAGE_TITLE)
            {
                xtrReader.Read();
                sHomePageTitle = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_PAGE_TITLE)
            {
                xtrReader.Read();
                sUploadPageTitle = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_FILE_EDIT_BOX)
            {
                xtrReader.Read();
                sUploadFileEditBox = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_FILE_EMAIL_EDIT_BOX)
            {
                xtrReader.Read();
                sUploadFileEmailEditBox = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_FILE_BUTTON)
            {
                xtrReader.Read();
                sUploadFileButton = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_SUCCESS_MESSAGE)
            {
                xtrReader.Read();
                sUploadSuccessMessage = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_FAILURE_FILE_MESSAGE)
            {
                xtrReader.Read();
                sUploadFailureFileMessage = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_FAILURE_EMAIL_MESSAGE)
            {
                xtrReader.Read();
                sUploadFailureEmailMessage = xtrReader.ReadString();
            }

            // An element whose name matches none of the constants falls through every check, and
            // the loop in InitializeWebScript moves on to the next node.
            if (xtrReader.Name == LOGOUT_LINK)
            {
                xtrReader.Read();
                sLogoutLink = xtrReader.ReadString();
            }
        }
    }
}
