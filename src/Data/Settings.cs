/*
 * Holds the launcher's configuration in static fields filled from XML files in the working
 * directory, and defines the XML-mapped classes those files deserialize into. Local settings are
 * loaded once and rewritten with defaults when missing or unreadable. The two remote caches are
 * only used while their files are recent enough, and their loaders return false so the caller can
 * fetch new data. Most read or write failures show a critical popup and call MainLogic.Shutdown;
 * the custom template loader is the one exception and keeps running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace LanraRia.Data
{
    public static class Settings
    {
        /// <summary>
        /// These fields stay null until the matching Load method succeeds; only the
        /// LocalModSettings getter guards against that.
        /// </summary>
        private static LocalModSettings _LocalModSettings;
        private static RemoteModSettings _RemoteModSettings;
        private static RemoteServermodSettings _RemoteServermodSettings;
        private static ModSettings _customModSettings;

        public static LocalModSettings LocalModSettings
        {
            get
            {
                // Reading this before LoadLocalData ends the launcher instead of handing out null,
                // which matters because Logger.Log reads it for every message not marked
                // ALWAYS_LOG.
                if (_LocalModSettings == null)
                {
                    BoxPopup.DisplayCriticalError("Tried to access local mod settings prior to initialization!");
                    MainLogic.Shutdown();
                }
                return _LocalModSettings;
            }
        }

        /// <summary>
        /// Returns null until LoadRemoteModData has loaded a fresh cache file.
        /// </summary>
        public static RemoteModSettings RemoteModSettings { get { return _RemoteModSettings; } }

        public static RemoteServermodSettings RemoteServermodSettings { get { return _RemoteServermodSettings; } }

        public static ModSettings CustomModSettings { get { return _customModSettings; } }

        /// <summary>
        /// Loads the local config file or creates a new one
        /// </summary>
        public static void LoadLocalData()
        {
            // Makes repeated calls harmless once the settings exist.
            if (_LocalModSettings != null)
                return;

            if (File.Exists(".\\local_mod_data.xml"))
            {
                try
                {
                    _LocalModSettings = (LocalModSettings)Serializer.Load(".\\local_mod_data.xml", typeof(LocalModSettings));
                    return;
                }
                catch (Exception ex)
                {
                    // A file that fails to parse is only logged; control falls through and the
                    // file is overwritten with defaults below. ALWAYS_LOG is used because the
                    // settings needed for level filtering are not loaded yet.
                    Logger.Log("Warning: Failed loading the local config file: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                }
            }

            Logger.Log("Creating local config file...", Logger.DEBUGLEVEL.ALWAYS_LOG);
            // Field initializers of LocalModSettings supply every default, e.g. ModBuildNo -1 and
            // GameserverID 1.
            _LocalModSettings = new LocalModSettings();
            try
            {
                Serializer.Save(".\\local_mod_data.xml", _LocalModSettings);
            }
            catch (Exception ex)
            {
                Logger.Log("Error saving local config data: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                // Without a writable config file the launcher cannot continue, so this path ends
                // the program.
                BoxPopup.DisplayCriticalError("Error saving local config data: '" + ex.Message + "' - The launcher will now close.");
                MainLogic.Shutdown();
            }
        }

        /// <summary>
        /// Loads the cached remote mod data if it is younger than 24 hours
        /// </summary>
        public static bool LoadRemoteModData()
        {
            try
            {
                // Freshness is judged from the file's last write time: a file written 23.5 hours
                // ago gives TotalHours 23.5 < 24 and is loaded, one written 25 hours ago returns
                // false.
                if (File.Exists(".\\mod_data.xml") &&
                    (DateTime.Now - File.GetLastWriteTime(".\\mod_data.xml")).TotalHours < 24)
                {
                    _RemoteModSettings = (RemoteModSettings)Serializer.Load(".\\mod_data.xml", typeof(RemoteModSettings));
                    return true;
                }
                // False covers both a missing file and a stale one; the existing
                // _RemoteModSettings value is left as it was.
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("Error loading remote mod config data: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                BoxPopup.DisplayCriticalError("Error loading remote mod config data: '" + ex.Message + "' - The launcher will now close.");
                MainLogic.Shutdown();
                // Only reached if Shutdown returns control; the false keeps the method's contract
                // for the caller.
                return false;
            }
        }

        /// <summary>
        /// Loads the cached remote servermod data if it is younger than 6 hours
        /// </summary>
        public static bool LoadRemoteServermodData()
        {
            try
            {
                // Same freshness test as the mod data, but with a 6-hour window.
                if (File.Exists(".\\server_data.xml") &&
                    (DateTime.Now - File.GetLastWriteTime(".\\server_data.xml")).TotalHours < 6)
                {
                    _RemoteServermodSettings = (RemoteServermodSettings)Serializer.Load(".\\server_data.xml", typeof(RemoteServermodSettings));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("Error loading remote servermod config data: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                BoxPopup.DisplayCriticalError("Error loading remote servermod config data: '" + ex.Message + "' - The launcher will now close.");
                MainLogic.Shutdown();
                return false;
            }
        }

        /// <summary>
        /// Saves the local config file
        /// </summary>
        public static void Save()
        {
            try
            {
                // Skipped before LoadLocalData has run, so nothing is written over the file with a
                // null object.
                if (_LocalModSettings != null)
                    Serializer.Save(".\\local_mod_data.xml", _LocalModSettings);
            }
            catch (Exception ex)
            {
                Logger.Log("Error saving config data: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                BoxPopup.DisplayCriticalError("Error saving config data: '" + ex.Message + "' - The launcher will now close.");
                MainLogic.Shutdown();
            }
        }

        /// <summary>
        /// Loads the custom mod settings template from the game folder
        /// </summary>
        public static void LoadCustomModSettingsTemplate()
        {
            try
            {
                // A missing template clears any previously loaded one to null, so callers must
                // handle a null CustomModSettings.
                if (File.Exists(".\\game\\mod_settings.xml"))
                    _customModSettings = (ModSettings)Serializer.Load(".\\game\\mod_settings.xml", typeof(ModSettings));
                else
                    _customModSettings = null;
            }
            catch (Exception ex)
            {
                // Unlike the other loaders this does not shut down, and _customModSettings keeps
                // its earlier value after the failure.
                Logger.Log("Error loading custom settings template: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                BoxPopup.DisplayCriticalError("Error loading custom settings template: '" + ex.Message + "'");
            }
        }
    }

    /// <summary>
    /// Field initializers act as defaults: XmlSerializer builds the object with its parameterless
    /// constructor, so any element absent from the file keeps the value set here.
    /// </summary>
    [XmlRoot("local_mod_data")]
    public class LocalModSettings
    {
        /// <summary>
        /// The basemod and installed build numbers start at -1, while the servermod counterparts
        /// start at 0.
        /// </summary>
        [XmlElement("basemod_no")]
        public int ModBuildNo = -1;

        [XmlElement("servermod_no")]
        public int ServermodBuildNo;

        [XmlElement("server_id")]
        public int GameserverID = 1;

        [XmlElement("installed_mod_build")]
        public int InstalledModBuild = -1;

        [XmlElement("installed_servermod_build")]
        public int InstalledServermodBuild;

        /// <summary>
        /// Nested objects are created up front so a file lacking these elements still yields
        /// usable, non-null sub-settings.
        /// </summary>
        [XmlElement("launcher_settings")]
        public LauncherSettings LauncherSettings = new LauncherSettings();

        [XmlElement("game_settings")]
        public GameSettings GameSettings = new GameSettings();
    }

    [XmlRoot("launcher_settings")]
    public class LauncherSettings
    {
        [XmlElement("download_resumable_only")]
        public bool DownloadResumeableOnly = true;

        [XmlElement("download_random_server")]
        public bool DownloadRandomServer;

        [XmlElement("auto_connect_chat")]
        public bool AutoConnectChat = true;

        /// <summary>
        /// Logger casts this integer to its DEBUGLEVEL enum, so 0, 1 and 2 map to MIN, MED and MAX.
        /// </summary>
        [XmlElement("debug_level")]
        public int DebugLevel = 1; // Default: MED

        [XmlElement("transparency")]
        public double Transparency;
    }

    [XmlRoot("game_settings")]
    public class GameSettings
    {
        [XmlElement("windowed")]
        public bool Windowed;

        [XmlElement("resolution")]
        public string Resolution = "ingame";
    }

    /// <summary>
    /// Root of the mod_data.xml cache read by LoadRemoteModData; -1 build numbers remain when the
    /// file omits them.
    /// </summary>
    [XmlRoot("mod_data")]
    public class RemoteModSettings
    {
        [XmlElement("launcher_no")]
        public int RemoteLauncherBuildNo = -1;

        /// <summary>
        /// XmlArray with XmlArrayItem expects a wrapper element holding repeated items, e.g.
        /// basemod_DL_locations containing several basemod_location entries.
        /// </summary>
        [XmlArray("basemod_DL_locations"), XmlArrayItem("basemod_location")]
        public List<BasemodDlLocation> BasemodDlLocations = new List<BasemodDlLocation>();

        [XmlElement("launcher_updateURL")]
        public string LauncherUpdateURL;

        [XmlElement("basemod_no")]
        public int RemoteModBuildNo = -1;

        [XmlElement("basemod_md5")]
        public string ModMD5Hash;

        [XmlArray("gameservers"), XmlArrayItem("server")]
        public List<GameServer> GameServers = new List<GameServer>();
    }


    [XmlRoot("basemod_location")]
    public class BasemodDlLocation
    {
        [XmlElement("name")]
        public string Name;

        [XmlElement("url")]
        public string Url;
    }

    [XmlRoot("server")]
    public class GameServer
    {
        /// <summary>
        /// The id is read from an attribute, as in &lt;server id="3"&gt;, while the other fields
        /// are child elements.
        /// </summary>
        [XmlAttribute("id")]
        public int Id = -1;

        [XmlElement("name")]
        public string Name;

        [XmlElement("autoupdateURL")]
        public string AutoupdateUrl;

        [XmlElement("infoURL")]
        public string InfoUrl;
    }

    /// <summary>
    /// Root of the server_data.xml cache read by LoadRemoteServermodData.
    /// </summary>
    [XmlRoot("server_data")]
    public class RemoteServermodSettings
    {
        [XmlElement("id")]
        public int Id = -1;

        [XmlElement("name")]
        public string Name;

        [XmlElement("webURL")]
        public string WebUrl;

        [XmlElement("servermod_url")]
        public string ServermodUrl;

        [XmlElement("account_token_url")]
        public string AccountTokenUrl;

        [XmlElement("account_login_url")]
        public string AccountLoginUrl;

        [XmlArray("connection_data"), XmlArrayItem("connection")]
        public List<Connection> ConnectionData = new List<Connection>();

        [XmlElement("servermod_no")]
        public int RemoteServermodBuildNo = -1;
    }

    [XmlRoot("connection")]
    public class Connection 
    {
        /// <summary>
        /// With DefaultValue(false), XmlSerializer leaves the main attribute out when writing a
        /// connection whose value is false.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        [XmlAttribute("main")]
        public bool MainConnection = false;

        [XmlElement("ip")]
        public string Ip;

        [XmlElement("port")]
        public int Port = -1;
    }

    /// <summary>
    /// Layout of the custom settings template from game\mod_settings.xml, with a row layout list
    /// and an option list for each of the main and advanced tabs.
    /// </summary>
    [XmlRoot("mod_settings")]
    public class ModSettings
    {

        
        /// <summary>
        /// Creates the main tab layout
        /// </summary>
        [XmlArray("layout_definition_main"),XmlArrayItem("row")]
        public List<RowDefinition> LayoutDefinitionMain = new List<RowDefinition>();

        /// <summary>
        /// Definition of the options for the tab main
        /// </summary>
        [XmlArray("main"),XmlArrayItem("option")]
        public List<ModOption> MainOptions = new List<ModOption>();

        /// <summary>
        /// Creates the advanced tab layout
        /// </summary>
        [XmlArray("layout_definition_adv"),XmlArrayItem("row")]
        public List<RowDefinition> LayoutDefinitionAdv = new List<RowDefinition>();

        /// <summary>
        /// Definition of the options for the tab advanced
        /// </summary>
        [XmlArray("advanced"),XmlArrayItem("option")]
        public List<ModOption> AdvOptions = new List<ModOption>();
    }
    
    /// <summary>
    /// XmlText maps the row element's text to the number, so &lt;row&gt;3&lt;/row&gt; gives
    /// ItemCount 3 and an empty row keeps 2.
    /// </summary>
    public class RowDefinition
    {
        [XmlText]
        public int ItemCount = 2;
    }
    
    /// <summary>
    /// Numeric limits and flags are attributes on the option element; names, ini location and
    /// values are child elements.
    /// </summary>
    [XmlRoot("option")]
    public class ModOption
    {
        [XmlAttribute("type")]
        public string Type;

        [XmlAttribute("min")] 
        public double Min;

        [XmlAttribute("max")] 
        public double Max = 5.0;

        [XmlAttribute("inc")]
        public double Increment = 1.0;

        [XmlAttribute("decimals")] 
        public int Decimals;

        [XmlAttribute("editable")]
        public bool Editable;

        [XmlAttribute("max_length")]
        public int MaxLength = 50;

        /// <summary>
        /// NaN stays in place when the width attribute is absent.
        /// </summary>
        [XmlAttribute("width")] 
        public double Width = Double.NaN;

        [XmlElement("name")] 
        public string Name;

        [XmlElement("ini_file")]
        public string IniFile;

        [XmlElement("ini_section")]
        public string IniSection;

        [XmlElement("ini_key")]
        public string IniKey;

        [XmlElement("defaultvalue")]
        public string DefaultValue;

        /// <summary>
        /// On and off values default to "1" and "0" when the element is missing.
        /// </summary>
        [XmlElement("on_value")]
        public string OnValue = "1";

        [XmlElement("off_value")] 
        public string OffValue = "0";


        [XmlArray("selection_items"), XmlArrayItem("sel_item")]
        public List<SelectionItem> SelectionItems = new List<SelectionItem>();

        /// <summary>
        /// Options can nest through child_options, each child being another full ModOption.
        /// </summary>
        [XmlArray("child_options"), XmlArrayItem("option")]
        public List<ModOption> ChildOptions = new List<ModOption>();

    }

    /// <summary>
    /// The element text is the stored value and the display attribute the label, as in &lt;sel_item
    /// display="High"&gt;2&lt;/sel_item&gt;.
    /// </summary>
    public class SelectionItem
    {
        [XmlText]
        public string Value;

        [XmlAttribute("display")]
        public string DisplayValue;
    }
}
