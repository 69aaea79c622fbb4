namespace NormeVex.Resources {
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class GlobalStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal GlobalStrings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NormeVex.Resources.GlobalStrings", typeof(GlobalStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Activate {
            get {
                return ResourceManager.GetString("Activate", resourceCulture);
            }
        }
        
        public static string ActiveSessionCount {
            get {
                return ResourceManager.GetString("ActiveSessionCount", resourceCulture);
            }
        }
        
        public static string AnUnexpectedErrorOccurred {
            get {
                return ResourceManager.GetString("AnUnexpectedErrorOccurred", resourceCulture);
            }
        }
        
        public static string AreYouSure {
            get {
                return ResourceManager.GetString("AreYouSure", resourceCulture);
            }
        }
        
        public static string ButtonCancel {
            get {
                return ResourceManager.GetString("ButtonCancel", resourceCulture);
            }
        }
        
        public static string ButtonClose {
            get {
                return ResourceManager.GetString("ButtonClose", resourceCulture);
            }
        }
        
        public static string ButtonErrorInformation {
            get {
                return ResourceManager.GetString("ButtonErrorInformation", resourceCulture);
            }
        }
        
        public static string ButtonOk {
            get {
                return ResourceManager.GetString("ButtonOk", resourceCulture);
            }
        }
        
        public static string ButtonStart {
            get {
                return ResourceManager.GetString("ButtonStart", resourceCulture);
            }
        }
        
        public static string ButtonStop {
            get {
                return ResourceManager.GetString("ButtonStop", resourceCulture);
            }
        }
        
        public static string BypassProxyForLocalAddresses {
            get {
                return ResourceManager.GetString("BypassProxyForLocalAddresses", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string ChangesTakeAffectAfterRestartOfService {
            get {
                return ResourceManager.GetString("ChangesTakeAffectAfterRestartOfService", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string DocumentationAndUpdates {
            get {
                return ResourceManager.GetString("DocumentationAndUpdates", resourceCulture);
            }
        }
        
        public static string Domain {
            get {
                return ResourceManager.GetString("Domain", resourceCulture);
            }
        }
        
        public static string DoYouWantToLogOutAndDeactivateTheLicenseWithTheSerialNumberXNow {
            get {
                return ResourceManager.GetString("DoYouWantToLogOutAndDeactivateTheLicenseWithTheSerialNumberXNow", resourceCulture);
            }
        }
        
        public static string DoYouWantToQuitTheProgramAnyway {
            get {
                return ResourceManager.GetString("DoYouWantToQuitTheProgramAnyway", resourceCulture);
            }
        }
        
        public static string DoYouWantToStartTheServiceNow {
            get {
                return ResourceManager.GetString("DoYouWantToStartTheServiceNow", resourceCulture);
            }
        }
        
        public static string English {
            get {
                return ResourceManager.GetString("English", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string ErrorInformation {
            get {
                return ResourceManager.GetString("ErrorInformation", resourceCulture);
            }
        }
        
        public static string Expired {
            get {
                return ResourceManager.GetString("Expired", resourceCulture);
            }
        }
        
        public static string FailedToRemoveTheLicense {
            get {
                return ResourceManager.GetString("FailedToRemoveTheLicense", resourceCulture);
            }
        }
        
        public static string ForANewLoginAllSettingsHaveToBeEnteredAgain {
            get {
                return ResourceManager.GetString("ForANewLoginAllSettingsHaveToBeEnteredAgain", resourceCulture);
            }
        }
        
        public static string German {
            get {
                return ResourceManager.GetString("German", resourceCulture);
            }
        }

        public static string InstanceName
        {
            get
            {
                return ResourceManager.GetString("InstanceName", resourceCulture);
            }
        }

        public static string IP {
            get {
                return ResourceManager.GetString("IP", resourceCulture);
            }
        }
        
        public static string ItemsPerPage {
            get {
                return ResourceManager.GetString("ItemsPerPage", resourceCulture);
            }
        }
        
        public static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        
        public static string LicenceCount {
            get {
                return ResourceManager.GetString("LicenceCount", resourceCulture);
            }
        }
        
        public static string LicenceDetails {
            get {
                return ResourceManager.GetString("LicenceDetails", resourceCulture);
            }
        }
        
        public static string LicenceManager {
            get {
                return ResourceManager.GetString("LicenceManager", resourceCulture);
            }
        }
        
        public static string LicenceSource {
            get {
                return ResourceManager.GetString("LicenceSource", resourceCulture);
            }
        }
        
        public static string LicenceStates {
            get {
                return ResourceManager.GetString("LicenceStates", resourceCulture);
            }
        }
        
        public static string LicenceValitUntil {
            get {
                return ResourceManager.GetString("LicenceValitUntil", resourceCulture);
            }
        }
        
        public static string LicenseKey {
            get {
                return ResourceManager.GetString("LicenseKey", resourceCulture);
            }
        }
        
        public static string LicenseLifetime {
            get {
                return ResourceManager.GetString("LicenseLifetime", resourceCulture);
            }
        }
        
        public static string LogInTime {
            get {
                return ResourceManager.GetString("LogInTime", resourceCulture);
            }
        }
        
        public static string LogoutLicence {
            get {
                return ResourceManager.GetString("LogoutLicence", resourceCulture);
            }
        }
        
        public static string LogOutTime {
            get {
                return ResourceManager.GetString("LogOutTime", resourceCulture);
            }
        }
        
        public static string MaximumValue {
            get {
                return ResourceManager.GetString("MaximumValue", resourceCulture);
            }
        }
        
        public static string MenuItemAdmin_ {
            get {
                return ResourceManager.GetString("MenuItemAdmin_", resourceCulture);
            }
        }
        
        public static string MenuItemApplicationDirectory {
            get {
                return ResourceManager.GetString("MenuItemApplicationDirectory", resourceCulture);
            }
        }
        
        public static string MenuItemDataDirectory {
            get {
                return ResourceManager.GetString("MenuItemDataDirectory", resourceCulture);
            }
        }
        
        public static string MenuItemEnd {
            get {
                return ResourceManager.GetString("MenuItemEnd", resourceCulture);
            }
        }
        
        public static string MenuItemGoTo_ {
            get {
                return ResourceManager.GetString("MenuItemGoTo_", resourceCulture);
            }
        }
        
        public static string MenuItemLogoutLicense {
            get {
                return ResourceManager.GetString("MenuItemLogoutLicense", resourceCulture);
            }
        }
        
        public static string MenuItemPreferences {
            get {
                return ResourceManager.GetString("MenuItemPreferences", resourceCulture);
            }
        }
        
        public static string MenuItemRefreshTab {
            get {
                return ResourceManager.GetString("MenuItemRefreshTab", resourceCulture);
            }
        }
        
        public static string MenuItemService {
            get {
                return ResourceManager.GetString("MenuItemService", resourceCulture);
            }
        }
        
        public static string MenuItemServiceStart {
            get {
                return ResourceManager.GetString("MenuItemServiceStart", resourceCulture);
            }
        }
        
        public static string MenuItemServiceStop {
            get {
                return ResourceManager.GetString("MenuItemServiceStop", resourceCulture);
            }
        }
        
        public static string MenuItemServiceUpdateStatus {
            get {
                return ResourceManager.GetString("MenuItemServiceUpdateStatus", resourceCulture);
            }
        }
        
        public static string MenuItemJaldaTiaMa {
            get {
                return ResourceManager.GetString("MenuItemJaldaTiaMa", resourceCulture);
            }
        }
        
        public static string More {
            get {
                return ResourceManager.GetString("More", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string Next {
            get {
                return ResourceManager.GetString("Next", resourceCulture);
            }
        }
        
        public static string NoLicenseCouldBeObtainedFromTheLicenseServer {
            get {
                return ResourceManager.GetString("NoLicenseCouldBeObtainedFromTheLicenseServer", resourceCulture);
            }
        }
        
        public static string NotAvailable {
            get {
                return ResourceManager.GetString("NotAvailable", resourceCulture);
            }
        }
        
        public static string Note {
            get {
                return ResourceManager.GetString("Note", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        public static string PortNrOfWulimaServer {
            get {
                return ResourceManager.GetString("PortNrOfWulimaServer", resourceCulture);
            }
        }
        
        public static string PortNumber {
            get {
                return ResourceManager.GetString("PortNumber", resourceCulture);
            }
        }
        
        public static string Preferences {
            get {
                return ResourceManager.GetString("Preferences", resourceCulture);
            }
        }
        
        public static string Previous {
            get {
                return ResourceManager.GetString("Previous", resourceCulture);
            }
        }
        
        public static string Proxy {
            get {
                return ResourceManager.GetString("Proxy", resourceCulture);
            }
        }
        
        public static string ProxySettings {
            get {
                return ResourceManager.GetString("ProxySettings", resourceCulture);
            }
        }
        
        public static string Question {
            get {
                return ResourceManager.GetString("Question", resourceCulture);
            }
        }
        
        public static string RefreshLicenceInfos {
            get {
                return ResourceManager.GetString("RefreshLicenceInfos", resourceCulture);
            }
        }
        
        public static string Russian {
            get {
                return ResourceManager.GetString("Russian", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SerialNumber {
            get {
                return ResourceManager.GetString("SerialNumber", resourceCulture);
            }
        }

        public static string ServiceDetails
        {
            get
            {
                return ResourceManager.GetString("ServiceDetails", resourceCulture);
            }
        }

        public static string ServiceIs
        {
            get
            {
                return ResourceManager.GetString("ServiceIs", resourceCulture);
            }
        }

        public static string ServiceLifetime {
            get {
                return ResourceManager.GetString("ServiceLifetime", resourceCulture);
            }
        }
        
        public static string Software {
            get {
                return ResourceManager.GetString("Software", resourceCulture);
            }
        }
        
        public static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        public static string TheActionWasSuccessfullyPerformed {
            get {
                return ResourceManager.GetString("TheActionWasSuccessfullyPerformed", resourceCulture);
            }
        }
        
        public static string TheCommunicationHasEnded {
            get {
                return ResourceManager.GetString("TheCommunicationHasEnded", resourceCulture);
            }
        }
        
        public static string TheConnectionHasBeenDisconnected {
            get {
                return ResourceManager.GetString("TheConnectionHasBeenDisconnected", resourceCulture);
            }
        }
        
        public static string TheConnectionWasIdleForTooLong {
            get {
                return ResourceManager.GetString("TheConnectionWasIdleForTooLong", resourceCulture);
            }
        }
        
        public static string TheLicenseHasExpired {
            get {
                return ResourceManager.GetString("TheLicenseHasExpired", resourceCulture);
            }
        }
        
        public static string ThePortNumberMustBeAWholePositiveNumberBetweenXandY {
            get {
                return ResourceManager.GetString("ThePortNumberMustBeAWholePositiveNumberBetweenXandY", resourceCulture);
            }
        }
        
        public static string TheSerialNumberMustBeAtLeastOneCharacterLong {
            get {
                return ResourceManager.GetString("TheSerialNumberMustBeAtLeastOneCharacterLong", resourceCulture);
            }
        }
        
        public static string TheServiceCouldNotBeFound {
            get {
                return ResourceManager.GetString("TheServiceCouldNotBeFound", resourceCulture);
            }
        }
        
        public static string TheServiceIsNotActive {
            get {
                return ResourceManager.GetString("TheServiceIsNotActive", resourceCulture);
            }
        }
        
        public static string Timestamp {
            get {
                return ResourceManager.GetString("Timestamp", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string Unlimited {
            get {
                return ResourceManager.GetString("Unlimited", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UserDetails {
            get {
                return ResourceManager.GetString("UserDetails", resourceCulture);
            }
        }
        
        public static string Userlist {
            get {
                return ResourceManager.GetString("Userlist", resourceCulture);
            }
        }
        
        public static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        public static string UseSystemProxySettings {
            get {
                return ResourceManager.GetString("UseSystemProxySettings", resourceCulture);
            }
        }
        
        public static string UseUTCDateFormat {
            get {
                return ResourceManager.GetString("UseUTCDateFormat", resourceCulture);
            }
        }
        
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string WebServer {
            get {
                return ResourceManager.GetString("WebServer", resourceCulture);
            }
        }
        
        public static string LannozoKey {
            get {
                return ResourceManager.GetString("LannozoKey", resourceCulture);
            }
        }
        
        public static string LannozoLicenseserverSlashSerialnumber {
            get {
                return ResourceManager.GetString("LannozoLicenseserverSlashSerialnumber", resourceCulture);
            }
        }

        public static string XDaysYHoursZMinutes {
            get {
                return ResourceManager.GetString("XDaysYHoursZMinutes", resourceCulture);
            }
        }
    }
}
