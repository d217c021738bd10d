/*
 * Stores the settings dictionary as JSON through the server proxy and reads it back from a JSON
 * string. Save writes only after a load has completed and only when something has changed, holding
 * the dictionary's sync root while it serializes. LoadAsync merges name and value pairs from the
 * string into the dictionary. The serializer embeds type names, and the loader skips the resulting
 * "$type" entries.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Daldelia.Types;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.Serialization.Formatters;

namespace Daldelia.MyUtility
{        
    sealed class SettingsCloud : SettingsProvider.SettingsBase, SettingsProvider.ISettingsProvider
    {
        /// <summary>
        /// Tracing hook with an empty body, so the Debug calls in Save have no effect.
        /// </summary>
        void Debug(object context, string additionlInfo)
        {
        }

        public void Save(object context)
        {
            // SaveReady is set only by LoadAsync, including for empty or unreadable input, so
            // nothing is sent before a load has run.
            if (!SaveReady)
            {
                // nothing to save, very first load was not completed...
                Debug(context, "SaveNotReady");
                return;
            }

            Debug(context, "WaitingLock");

            // Locking the dictionary's SyncRoot makes the IsChanged test, the serialization and
            // the reset of IsChanged one step with respect to other code that locks the same root.
            lock (((System.Collections.ICollection)_values).SyncRoot)
            {
                if (!IsChanged)
                {
                    return;
                }

                // save, because something has changed...
                string content = JsonConvert.SerializeObject(_values, Formatting.None, new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.All,
                    TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple                    
                });

                Debug(context, "Saving");
                Globals.DaldeliaServerProxyInstance.SaveCloudSync(content);
                Debug(context, "Saved");
                // IsChanged is cleared only after SaveCloudSync returns. If that call throws, the
                // flag stays set and the next Save tries again.
                IsChanged = false;
            }
        }

        /// <summary>
        /// context is the JSON text; blank input loads nothing but still enables saving.
        /// </summary>
        public async Task LoadAsync(object context)
        {
            string data = context as string;

            if (string.IsNullOrWhiteSpace(data))
            {
                SaveReady = true;
                return;
            }

            try
            {
                using (StringReader sr = new StringReader(data))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    string key = null;
                    
                    // Reads a flat stream of name/value pairs. Null values, nested object markers
                    // and the embedded type marker are skipped, and a value is applied only right
                    // after its name.
                    while (reader.Read())
                    {
                        object value = reader.Value;

                        if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.EndObject)
                        {
                            continue;
                        }

                        if(value == null)
                        {
                            continue;
                        }

                        // For {"$type":"T","Volume":5,"Name":null}, Volume gets 5, the "$type"
                        // pair is ignored, and Name is skipped because its value is null. Existing
                        // keys are overwritten and new keys are added.
                        if(reader.TokenType == JsonToken.PropertyName)
                        {
                            key = reader.Value as string;
                        }
                        else if(!string.IsNullOrWhiteSpace(key) && key != "$type")
                        {
                            if (_values.ContainsKey(key))
                            {
                                _values[key] = value;
                            }
                            else
                            {
                                try
                                {
                                    _values.Add(key, value);
                                }
                                catch
                                {
                                    // syncronization problem? simulate atomic add/update:
                                    if (_values.ContainsKey(key))
                                    {
                                        _values[key] = value;
                                    }
                                }
                            }

                            key = null;
                        }
                    }

                    SaveReady = true;                  
                }
            }
            catch (Exception)
            {
                // A parse error still enables saving, and values applied before the error stay in
                // the dictionary.
                SaveReady = true;
                // do not touch user saved data for the remote sync error...
                Globals.Instance.Events.OnLoadSettingsError(true, "ParseError");
            }
        }
    }
}
