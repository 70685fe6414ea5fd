/*
 * Collects string key/value pairs for one log entry and serializes them as a single JSON object,
 * e.g. {"a":"1"}, which becomes one line of the log file.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BfPlatformLib
{
    public class BfLog
    {

        private Dictionary<string, string> mLog = new Dictionary<string, string>();

        public BfLog()
        {
        }

        public BfLog(Dictionary<string, string> log)
        {
            // Copies each entry of the given dictionary with Dictionary.Add, which throws on a key
            // already present, so adding the same key twice fails rather than overwriting.
            for (var i = 0; i < log.Count; i++)
            {
                var keyValuePair = log.ElementAt(i);
                mLog.Add(keyValuePair.Key, keyValuePair.Value);
            }
        }

        public void Add(Dictionary<string, string> log)
        {

            for (var i = 0; i < log.Count; i++)
            {
                var keyValuePair = log.ElementAt(i);
                mLog.Add(keyValuePair.Key, keyValuePair.Value);
            }
        }

        public void Add(string key, string value)
        {
            mLog.Add(key, value);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(mLog);
        }
    }
}
