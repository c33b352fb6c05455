/*
 * Describes one synchronized change to a repository item: its object, source, target, action and
 * file. Keys maps a client name to that client's key, and SetKey adds or replaces the entry, so
 * each name appears at most once.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CORE.Synchronizing
{
    public class JournalRecord
    {
        public string CoreKey { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string RepoName { get; set; }
        public JObject RepoItem { get; set; }
        public int Priority { get; set; }
        public string ItemKey { get; set; }
        public string ItemLocation { get; set; }
        public DateTime Stamp { get; set; }
        public string JournalRecordKey { get; set; }
        public Dictionary<string, string> Keys { get; set; } = new Dictionary<string, string>();
        public string CrudAction { get; set; }
        public string JournalFilePath { get; set; }

        public void SetKey(string clientName, string key)
        {
            Keys[clientName] = key;
        }
    }
}
