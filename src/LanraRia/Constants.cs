/*
 * Compile-time settings shared across the launcher: a build number, primary and backup addresses
 * for the remote mod list, and relative paths for config files, mod folders and the game folder.
 */
namespace LanraRia {
    struct Constants {
        public const int LAUNCHER_BUILD_NO = 108;

        public const string MOD_DATA_URL = "http://mirror.example/mod_data.xml";
        public const string BACKUP_MOD_DATA_URL = "http://backup.example/mod_data.xml";

        /// <summary>
        /// Paths beginning with .\\ resolve against the process working directory, not necessarily
        /// the executable's folder.
        /// </summary>
        public const string LOCAL_MOD_CONFIG_FILE = ".\\local_mod_data.xml";
        public const string REMOTE_MOD_CONFIG_FILE = ".\\mod_data.xml";
        public const string REMOTE_SERVERMOD_CONFIG_FILE = ".\\server_data.xml";

        public const string LOCAL_BASEMOD_FOLDER = ".\\basemods\\";
        public const string LOCAL_SERVERMOD_FOLDER = ".\\servermods\\";
        public const string GAME_FOLDER = ".\\game\\";
        /// <summary>
        /// Built from GAME_FOLDER at compile time, so it always sits inside the game folder.
        /// </summary>
        public const string CUSTOM_MOD_SETTINGS = GAME_FOLDER + "mod_settings.xml";

        public const string ORIG_FL_FOLDER = ".\\Freelancer\\";
        public const string FL_INSTALLED_CHECK = ".\\Freelancer\\DATA\\CHARACTERS\\ANIMATIONS\\FACIALMALE.ANM";
    }
}
