//Stand-in for the Core server: the in-memory state behind CoreServerApp's routes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using CORE.Repositories;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace CoreServer
{
    public class CoreStore
    {
        public IConfiguration Settings { get; }
        public byte[] IV { get; } = RandomNumberGenerator.GetBytes(16);
        public byte[] EncKey { get; } = RandomNumberGenerator.GetBytes(32);

        //Repository name (ignoring case), then key, then the object
        public Dictionary<string, Dictionary<string, JObject>> Repositories { get; } = new Dictionary<string, Dictionary<string, JObject>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Passwords { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();
        //"repository|client name|client key" to the key
        public Dictionary<string, string> ClientKeys { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<JObject> Journals { get; } = new List<JObject>();
        public HashSet<string> Archived { get; } = new HashSet<string>();
        public List<JToken> Emails { get; } = new List<JToken>();
        public List<JToken> Errors { get; } = new List<JToken>();
        public List<Dictionary<string, string>> Registrations { get; } = new List<Dictionary<string, string>>();

        public CoreStore(IConfiguration settings)
        {
            Settings = settings;
            AddUser(settings["User"], settings["Password"]);
        }

        public Dictionary<string, JObject> Repository(string name)
        {
            if (!Repositories.ContainsKey(name))
                Repositories[name] = new Dictionary<string, JObject>();

            return Repositories[name];
        }

        public static string KeyOf(JObject item)
        {
            return item.Get("key")?.ToString();
        }

        public JObject Find(string repoName, string key)
        {
            return key != null && Repository(repoName).TryGetValue(key, out var item) ? item : null;
        }

        //An object without a key gets a new one
        public JObject Save(string repoName, JObject item)
        {
            var key = item.Property("key", StringComparison.OrdinalIgnoreCase);
            if (key == null)
                item["key"] = Guid.NewGuid().ToString();
            else if (string.IsNullOrEmpty(key.Value.ToString()))
                key.Value = Guid.NewGuid().ToString();

            Repository(repoName)[KeyOf(item)] = item;
            return item;
        }

        public static string ClientKeyOf(string repoName, string clientName, string clientKey)
        {
            return $"{repoName}|{clientName}|{clientKey}";
        }

        public JObject FindByClientKey(string repoName, string clientName, string clientKey)
        {
            return ClientKeys.TryGetValue(ClientKeyOf(repoName, clientName, clientKey), out var key) ? Find(repoName, key) : null;
        }

        public void AddJournal(string crudAction, string repoName, string key)
        {
            Journals.Add(new JObject
            {
                ["crudAction"] = crudAction,
                ["lwpEntityName"] = repoName,
                ["entityKey"] = key,
                ["clientSyncId"] = Guid.NewGuid().ToString(),
                ["syncFilePath"] = repoName
            });
        }

        public JObject AddUser(string userName, string password)
        {
            Passwords[userName] = password;
            return Save("Users", new JObject { ["userName"] = userName });
        }

        public JObject FindUser(string fieldName, string value)
        {
            return Repository("Users").Values.FirstOrDefault(u => u.Get(fieldName)?.ToString() == value);
        }
    }
}
