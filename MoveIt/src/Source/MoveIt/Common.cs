/*
 * Static shared state for the whole service: lazily created settings, the single ClientAccess,
 * cached encryption keys, and Inbox and Outbox folder paths under the application directory.
 * DataSynchronizer.Setup fills Core, Logger, SyncSettings and ClientId. The folder paths need
 * ClientId and EncryptionKeys needs Core, so they work only after Setup.
 */
using CORE.Encryption;
using CORE.Interfaces;
using CORE.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PnP.SyncSide;
using PnP.SyncSide.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using CORE.Synchronizing;
using System.IO;
using LWP.Business;
using Microsoft.Win32;

namespace DorveTia.SyncSide
{
    public class Common
    {
        private static AppSettings _settings;
        private const string SettingsFileName = "DorveTia.Settings.Json";

        private static IClientAccess _clientAccess;
        private static Dictionary<string, string> _encKeys;

        /// <summary>
        /// Created on first read, which also runs ClientAccess's first MoveIT poll.
        /// </summary>
        public static IClientAccess ClientAccess
        {
            get
            {
                if (_clientAccess == null)
                    _clientAccess = new ClientAccess();

                return _clientAccess;
            }
        }
        public static CoreConnectionV8 Core { get; set; }
        public static ILogger Logger { get; set; }
        public static SynchronizerSettings SyncSettings { get; set; }
        public static string ClientId { get; set; }

        public static AppSettings Settings
        {
            get
            {
                if (_settings == null)
                    _settings = LoadSettings();

                return _settings;
            }
        }

        /// <summary>
        /// CodeBase is a file URI, and GetDirectoryName leaves its scheme in front, as in
        /// file:\C:\App\bin. Stripping 6 characters gives C:\App\bin, while for file:/opt/app
        /// stripping 5 keeps the leading slash, giving /opt/app.
        /// </summary>
        public static string AppPath
        {
            get
            {
                string origPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                if (origPath.StartsWith("file:\\"))
                    origPath = origPath.Substring(6);
                else if (origPath.StartsWith("file:/"))
                    origPath = origPath.Substring(5);

                return origPath;
            }
        }

        /// <summary>
        /// Fetched once from Core and cached; ClientAccess.EncryptKeys reads its "iv" and "encKey"
        /// entries.
        /// </summary>
        public static Dictionary<string, string> EncryptionKeys
        {
            get
            {
                if (_encKeys == null)
                {
                    _encKeys = Core.GetEncryptionKeys();
                }

                return _encKeys;
            }
        }

        /// <summary>
        /// Resolves to AppPath/MoveIT/ClientId/Inbox and creates the folder if it is missing, on
        /// every read; a null ClientId makes Path.Combine throw ArgumentNullException.
        /// </summary>
        public static string InboxLocation
        {
            get
            {
                var path = Path.Combine(AppPath, "MoveIT", ClientId, "Inbox");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                return path;
            }
        }

        /// <summary>
        /// Same layout as InboxLocation but with an Outbox folder; UploadToFTP writes new journals
        /// here and UploadJournals drains it.
        /// </summary>
        public static string OutboxLocation
        {
            get
            {
                var path = Path.Combine(AppPath, "MoveIT", ClientId, "Outbox");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                return path;
            }
        }

        /// <summary>
        /// When no settings file exists in the application's base directory, a default AppSettings
        /// is written there and returned, so a first run gets false flags, null strings and a poll
        /// interval of 0.
        /// </summary>
        private static AppSettings LoadSettings()
        {
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            AppSettings settings = new AppSettings();

            if(File.Exists(settingsFile))
            {
                settings = LWP.Business.JSON.LoadFromFile<AppSettings>(settingsFile);
            }
            else
            {
                LWP.Business.JSON.DumpToFile(settingsFile, settings);
            }

            return settings;
        }

        /// <summary>
        /// Writes the current Settings, loading them first if needed, to a file under AppPath.
        /// </summary>
        public static void SaveSettings()
        {
            string settingsFile = Path.Combine(AppPath, SettingsFileName);
            LWP.Business.JSON.DumpToFile(settingsFile, Settings);
        }
    }
}    
