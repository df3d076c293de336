namespace IpRadio.Properties {
    /// <summary>
    ///   Classe de ressource fortement typée pour la recherche de chaînes localisées, etc.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Retourne l'instance de ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("IpRadio.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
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
        
        public static string DalbezaInc {
            get {
                return ResourceManager.GetString("DalbezaInc", resourceCulture);
            }
        }
        
        public static string IDS_ABOUT_NAME {
            get {
                return ResourceManager.GetString("IDS_ABOUT_NAME", resourceCulture);
            }
        }
        
        public static string IDS_ABOUT_SOFT {
            get {
                return ResourceManager.GetString("IDS_ABOUT_SOFT", resourceCulture);
            }
        }
        
        public static string IDS_ABOUT_SOFT_PLATFORM {
            get {
                return ResourceManager.GetString("IDS_ABOUT_SOFT_PLATFORM", resourceCulture);
            }
        }
        
        public static string IDS_ABOUT_UID {
            get {
                return ResourceManager.GetString("IDS_ABOUT_UID", resourceCulture);
            }
        }
        
        public static string IDS_ABOUT_VERSION {
            get {
                return ResourceManager.GetString("IDS_ABOUT_VERSION", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_ACCOUNT {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_ACCOUNT", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_BLUETOOTH_HEADSET {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_BLUETOOTH_HEADSET", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_CALL_INITATION_VIB {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_CALL_INITATION_VIB", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_CALL_INITATION_VIB_PATTERN {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_CALL_INITATION_VIB_PATTERN", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_CONFIG {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_CONFIG", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_DEBUG {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_DEBUG", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_DST_IP {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_DST_IP", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_DST_PORT {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_DST_PORT", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_ECHO_CANCELER {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_ECHO_CANCELER", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_HANDS_FREE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_HANDS_FREE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_LANGUAGE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_LANGUAGE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_MASTER_RELEASE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_MASTER_RELEASE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_MIC_VOL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_MIC_VOL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_MSG_RINGER_VOL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_MSG_RINGER_VOL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_MSG_VIB {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_MSG_VIB", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_MSG_VIB_PATTERN {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_MSG_VIB_PATTERN", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_NOTICE_TONE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_NOTICE_TONE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_ONE_TOUCH {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_ONE_TOUCH", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_OTHER_NOTICE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_OTHER_NOTICE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_OUTPUT_DELAY {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_OUTPUT_DELAY", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_OUTPUT_MODE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_OUTPUT_MODE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_PTT_OFF_LABEL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_PTT_OFF_LABEL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_PTT_ON_LABEL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_PTT_ON_LABEL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_RECORDING {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_RECORDING", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_RINGER_VOL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_RINGER_VOL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_SOUND {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_SOUND", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_SRC_ID {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_SRC_ID", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_TONE_TYPE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_TONE_TYPE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOICE_VOL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOICE_VOL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOX {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOX", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOX_ADJUST {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOX_ADJUST", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOX_COMPLETE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOX_COMPLETE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOX_EXECUTE {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOX_EXECUTE", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOX_FAIL {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOX_FAIL", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LABEL_VOX_THRESH {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LABEL_VOX_THRESH", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LANG_EN {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LANG_EN", resourceCulture);
            }
        }
        
        public static string IDS_CONFIG_LANG_JP {
            get {
                return ResourceManager.GetString("IDS_CONFIG_LANG_JP", resourceCulture);
            }
        }
        
        public static string IDS_ERROR_BUSY {
            get {
                return ResourceManager.GetString("IDS_ERROR_BUSY", resourceCulture);
            }
        }
        
        public static string IDS_ERROR_DATA_NG {
            get {
                return ResourceManager.GetString("IDS_ERROR_DATA_NG", resourceCulture);
            }
        }
        
        public static string IDS_ERROR_DATA_OK {
            get {
                return ResourceManager.GetString("IDS_ERROR_DATA_OK", resourceCulture);
            }
        }
        
        public static string IDS_ERROR_NO_RESPONSE {
            get {
                return ResourceManager.GetString("IDS_ERROR_NO_RESPONSE", resourceCulture);
            }
        }
        
        public static string IDS_ERROR_TAC_OK {
            get {
                return ResourceManager.GetString("IDS_ERROR_TAC_OK", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_MESSEGE {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_MESSEGE", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_RECORDING_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_RECORDING_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_RX_CALL_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_RX_CALL_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_RX_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_RX_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_RX_MSG_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_RX_MSG_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_TX_CALL_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_TX_CALL_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_TX_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_TX_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_TX_MSG_LOG {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_TX_MSG_LOG", resourceCulture);
            }
        }
        
        public static string IDS_HISTORY_LABEL_VOICE {
            get {
                return ResourceManager.GetString("IDS_HISTORY_LABEL_VOICE", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_ALL {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_ALL", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_CLOSE {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_CLOSE", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_GROUP {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_GROUP", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_ID_LIST {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_ID_LIST", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_INDI {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_INDI", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_NONE {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_NONE", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_SEL_TALKGROUP {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_SEL_TALKGROUP", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_TALKGROUP_OFF {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_TALKGROUP_OFF", resourceCulture);
            }
        }
        
        public static string IDS_IDLIST_LABEL_TEL {
            get {
                return ResourceManager.GetString("IDS_IDLIST_LABEL_TEL", resourceCulture);
            }
        }
        
        public static string IDS_LOGIN_LABEL_SETTING {
            get {
                return ResourceManager.GetString("IDS_LOGIN_LABEL_SETTING", resourceCulture);
            }
        }
        
        public static string IDS_LOGIN_LOGIN {
            get {
                return ResourceManager.GetString("IDS_LOGIN_LOGIN", resourceCulture);
            }
        }
        
        public static string IDS_LOGIN_PASSWORD {
            get {
                return ResourceManager.GetString("IDS_LOGIN_PASSWORD", resourceCulture);
            }
        }
        
        public static string IDS_LOGIN_SERVER_ADDR {
            get {
                return ResourceManager.GetString("IDS_LOGIN_SERVER_ADDR", resourceCulture);
            }
        }
        
        public static string IDS_LOGIN_USER_ID {
            get {
                return ResourceManager.GetString("IDS_LOGIN_USER_ID", resourceCulture);
            }
        }
        
        public static string IDS_MAIN_LABEL_ID_LIST {
            get {
                return ResourceManager.GetString("IDS_MAIN_LABEL_ID_LIST", resourceCulture);
            }
        }
        
        public static string IDS_MAIN_LABEL_MUTE {
            get {
                return ResourceManager.GetString("IDS_MAIN_LABEL_MUTE", resourceCulture);
            }
        }
        
        public static string IDS_MAIN_LABEL_VOICE {
            get {
                return ResourceManager.GetString("IDS_MAIN_LABEL_VOICE", resourceCulture);
            }
        }
        
        public static string IDS_MAIN_LABEL_VOX {
            get {
                return ResourceManager.GetString("IDS_MAIN_LABEL_VOX", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_CONFIG {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_CONFIG", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_MENU {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_MENU", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_ABOUT {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_ABOUT", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_LOGIN {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_LOGIN", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_LOGOUT {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_LOGOUT", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_LOGOUT_CANCEL {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_LOGOUT_CANCEL", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_LOGOUT_DIALOG {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_LOGOUT_DIALOG", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_LOGOUT_OK {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_LOGOUT_OK", resourceCulture);
            }
        }
        
        public static string IDS_MENU_LABEL_SELECT_MENU {
            get {
                return ResourceManager.GetString("IDS_MENU_LABEL_SELECT_MENU", resourceCulture);
            }
        }
        
        public static string IDS_MESSAGE_LABEL_ID_LIST {
            get {
                return ResourceManager.GetString("IDS_MESSAGE_LABEL_ID_LIST", resourceCulture);
            }
        }
        
        public static string IDS_MESSAGE_LABEL_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_MESSAGE_LABEL_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_MESSAGE_LABEL_SELECT_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_MESSAGE_LABEL_SELECT_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_MESSAGE_LABEL_SEND {
            get {
                return ResourceManager.GetString("IDS_MESSAGE_LABEL_SEND", resourceCulture);
            }
        }
        
        public static string IDS_OSS_TITLE_LABEL {
            get {
                return ResourceManager.GetString("IDS_OSS_TITLE_LABEL", resourceCulture);
            }
        }
        
        public static string IDS_SELECT_LABEL_LOG {
            get {
                return ResourceManager.GetString("IDS_SELECT_LABEL_LOG", resourceCulture);
            }
        }
        
        public static string IDS_SELECT_LABEL_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_SELECT_LABEL_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_SELECT_LABEL_VOICE {
            get {
                return ResourceManager.GetString("IDS_SELECT_LABEL_VOICE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_INIT_VIB_PATTERN_OFF {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_INIT_VIB_PATTERN_OFF", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_INIT_VIB_PATTERN_PATTERN1 {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_INIT_VIB_PATTERN_PATTERN1", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_INIT_VIB_PATTERN_PATTERN2 {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_INIT_VIB_PATTERN_PATTERN2", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_INIT_VIB_PATTERN_PATTERN3 {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_INIT_VIB_PATTERN_PATTERN3", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_TYPE_ALL {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_TYPE_ALL", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_TYPE_GROUP {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_TYPE_GROUP", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_TYPE_INDIVIDUAL {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_TYPE_INDIVIDUAL", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CALL_TYPE_TEL {
            get {
                return ResourceManager.GetString("IDS_STRING_CALL_TYPE_TEL", resourceCulture);
            }
        }
        
        public static string IDS_STRING_CLOSE {
            get {
                return ResourceManager.GetString("IDS_STRING_CLOSE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_IGNORE_BATTERY_OPTIMIZE_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_IGNORE_BATTERY_OPTIMIZE_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_IGNORE_BATTERY_OPTIMIZE_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_STRING_IGNORE_BATTERY_OPTIMIZE_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_IGNORE_BATTERY_OPTIMIZE_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_IGNORE_BATTERY_OPTIMIZE_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOCATION_SERVICE_NEEDED_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_LOCATION_SERVICE_NEEDED_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOCATION_SERVICE_NEEDED_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_STRING_LOCATION_SERVICE_NEEDED_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOCATION_SERVICE_NEEDED_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_LOCATION_SERVICE_NEEDED_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOGIN_FAILURE {
            get {
                return ResourceManager.GetString("IDS_STRING_LOGIN_FAILURE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOGIN_RESTRICTION {
            get {
                return ResourceManager.GetString("IDS_STRING_LOGIN_RESTRICTION", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOGIN_RESTRICTION_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_STRING_LOGIN_RESTRICTION_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_LOGIN_SUCCESS {
            get {
                return ResourceManager.GetString("IDS_STRING_LOGIN_SUCCESS", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MESSAGE_VIB_PATTERN_OFF {
            get {
                return ResourceManager.GetString("IDS_STRING_MESSAGE_VIB_PATTERN_OFF", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MESSAGE_VIB_PATTERN_PATTERN1 {
            get {
                return ResourceManager.GetString("IDS_STRING_MESSAGE_VIB_PATTERN_PATTERN1", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MESSAGE_VIB_PATTERN_PATTERN2 {
            get {
                return ResourceManager.GetString("IDS_STRING_MESSAGE_VIB_PATTERN_PATTERN2", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MESSAGE_VIB_PATTERN_PATTERN3 {
            get {
                return ResourceManager.GetString("IDS_STRING_MESSAGE_VIB_PATTERN_PATTERN3", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MICROPHONE_CANNOT_RECORD {
            get {
                return ResourceManager.GetString("IDS_STRING_MICROPHONE_CANNOT_RECORD", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MICROPHONE_NOT_AVAILABLE {
            get {
                return ResourceManager.GetString("IDS_STRING_MICROPHONE_NOT_AVAILABLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MICROPHONE_NOT_AVAILABLE_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_MICROPHONE_NOT_AVAILABLE_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_MICROPHONE_NOT_AVAILABLE_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_MICROPHONE_NOT_AVAILABLE_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_NO_DESTINATION {
            get {
                return ResourceManager.GetString("IDS_STRING_NO_DESTINATION", resourceCulture);
            }
        }
        
        public static string IDS_STRING_OUTPUT_MODE_AUTO {
            get {
                return ResourceManager.GetString("IDS_STRING_OUTPUT_MODE_AUTO", resourceCulture);
            }
        }
        
        public static string IDS_STRING_OUTPUT_MODE_NORMAL {
            get {
                return ResourceManager.GetString("IDS_STRING_OUTPUT_MODE_NORMAL", resourceCulture);
            }
        }
        
        public static string IDS_STRING_OUTPUT_MODE_VOIP {
            get {
                return ResourceManager.GetString("IDS_STRING_OUTPUT_MODE_VOIP", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PERMISSION_LOCATION {
            get {
                return ResourceManager.GetString("IDS_STRING_PERMISSION_LOCATION", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PERMISSION_MICROPHONE {
            get {
                return ResourceManager.GetString("IDS_STRING_PERMISSION_MICROPHONE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PERMISSION_NEEDED_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_PERMISSION_NEEDED_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PERMISSION_NEEDED_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_STRING_PERMISSION_NEEDED_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PERMISSION_NEEDED_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_PERMISSION_NEEDED_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PROVISIONING_ERROR_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_PROVISIONING_ERROR_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PROVISIONING_ERROR_DISPLAY {
            get {
                return ResourceManager.GetString("IDS_STRING_PROVISIONING_ERROR_DISPLAY", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PROVISIONING_ERROR_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_STRING_PROVISIONING_ERROR_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PROVISIONING_ERROR_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_PROVISIONING_ERROR_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PTT_OFF_TONE_TONE1 {
            get {
                return ResourceManager.GetString("IDS_STRING_PTT_OFF_TONE_TONE1", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PTT_OFF_TONE_TONE2 {
            get {
                return ResourceManager.GetString("IDS_STRING_PTT_OFF_TONE_TONE2", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PTT_OFF_TONE_TONE3 {
            get {
                return ResourceManager.GetString("IDS_STRING_PTT_OFF_TONE_TONE3", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PTT_ON_TONE_TONE1 {
            get {
                return ResourceManager.GetString("IDS_STRING_PTT_ON_TONE_TONE1", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PTT_ON_TONE_TONE2 {
            get {
                return ResourceManager.GetString("IDS_STRING_PTT_ON_TONE_TONE2", resourceCulture);
            }
        }
        
        public static string IDS_STRING_PTT_ON_TONE_TONE3 {
            get {
                return ResourceManager.GetString("IDS_STRING_PTT_ON_TONE_TONE3", resourceCulture);
            }
        }
        
        public static string IDS_STRING_RECEIVING {
            get {
                return ResourceManager.GetString("IDS_STRING_RECEIVING", resourceCulture);
            }
        }
        
        public static string IDS_STRING_RINGER_TONE_TONE1 {
            get {
                return ResourceManager.GetString("IDS_STRING_RINGER_TONE_TONE1", resourceCulture);
            }
        }
        
        public static string IDS_STRING_RINGER_TONE_TONE2 {
            get {
                return ResourceManager.GetString("IDS_STRING_RINGER_TONE_TONE2", resourceCulture);
            }
        }
        
        public static string IDS_STRING_RINGER_TONE_TONE3 {
            get {
                return ResourceManager.GetString("IDS_STRING_RINGER_TONE_TONE3", resourceCulture);
            }
        }
        
        public static string IDS_STRING_SHOW_NOTIFICATIONS {
            get {
                return ResourceManager.GetString("IDS_STRING_SHOW_NOTIFICATIONS", resourceCulture);
            }
        }
        
        public static string IDS_STRING_SPEAKER_NOT_AVAILABLE {
            get {
                return ResourceManager.GetString("IDS_STRING_SPEAKER_NOT_AVAILABLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_SPEAKER_NOT_AVAILABLE_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_SPEAKER_NOT_AVAILABLE_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_SPEAKER_NOT_AVAILABLE_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_SPEAKER_NOT_AVAILABLE_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_TEL_TALKING {
            get {
                return ResourceManager.GetString("IDS_STRING_TEL_TALKING", resourceCulture);
            }
        }
        
        public static string IDS_STRING_TOKEN_ERROR_BUTTON {
            get {
                return ResourceManager.GetString("IDS_STRING_TOKEN_ERROR_BUTTON", resourceCulture);
            }
        }
        
        public static string IDS_STRING_TOKEN_ERROR_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_STRING_TOKEN_ERROR_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_TOKEN_ERROR_TITLE {
            get {
                return ResourceManager.GetString("IDS_STRING_TOKEN_ERROR_TITLE", resourceCulture);
            }
        }
        
        public static string IDS_STRING_TX_INHIBIT {
            get {
                return ResourceManager.GetString("IDS_STRING_TX_INHIBIT", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_DATE {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_DATE", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_HISTORYDETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_HISTORYDETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_MESSAGE {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_MESSAGE", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_NAME {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_NAME", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_RECORDING_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_RECORDING_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_RX_CALL_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_RX_CALL_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_RX_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_RX_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_RX_MSG_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_RX_MSG_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_TX_CALL_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_TX_CALL_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_TX_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_TX_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_TX_MSG_LOG_DETAIL {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_TX_MSG_LOG_DETAIL", resourceCulture);
            }
        }
        
        public static string IDS_TURNBACK_LABEL_VOICE {
            get {
                return ResourceManager.GetString("IDS_TURNBACK_LABEL_VOICE", resourceCulture);
            }
        }
    }
}
