/*
 * Keeps the settings dictionary in a settings.json file in the local data folder. LoadAsync reads
 * the file once and merges its name and value pairs into the dictionary. Save rewrites the whole
 * file when something has changed, and only after a load has enabled saving. A static lock
 * serializes file writes across all instances.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Daldelia.Types;
using System.IO;
using System.Threading.Tasks;
using static Daldelia.MyUtility.ClientManager;

namespace Daldelia.MyUtility
{
    class SettingsLocal : SettingsProvider.SettingsBase, SettingsProvider.ISettingsProvider
    {
        /// <summary>
        /// Set only after a successful read or when no file exists. A failed parse leaves it false,
        /// so a later LoadAsync tries again.
        /// </summary>
        private bool _loaded = false;
        static readonly object _fileLocker = new object();

        public SettingsLocal()
        {            
            SettingsFilePath = Path.Combine(Globals.LocalDaldeliaData, "settings.json");
        }

        protected string SettingsFilePath { get; private set; }

        public void Save(object context)
        {
            if (!SaveReady)
            {
                // nothing to save, very first load was not completed...
                WriteDebug("SettingsLocal.SaveReady=false");
                return;
            }

            if (!IsChanged)
            {
                WriteDebug("SettingsLocal.IsChanged=false");
                return;
            }

            WriteDebug("SettingsLocal, waiting for lock");

            lock (_fileLocker)
            {
                // save, because something has changed...
                string content = JsonConvert.SerializeObject(_values);

                WriteDebug("SettingsLocal, saving to " + SettingsFilePath);

                // FileMode.Create truncates an existing file, so the whole dictionary replaces the
                // old content. FileShare.Read lets readers open the file during the write.
                using (FileStream fs = new FileStream(SettingsFilePath, FileMode.Create, FileAccess.Write,
                        FileShare.Read))
                using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8))
                {
                    writer.Write(content);
                }

                // IsChanged is cleared only after the file is written; a write error leaves it
                // set.
                IsChanged = false;
            }

            WriteDebug("SettingsLocal, done");
        }

        private void WriteDebug(string msg)
        {
            Globals.Instance.Events.OnDebugMessage(msg);
        }

        public async Task LoadAsync(object context)
        {
            if(_loaded)
            {
                return;
            }

            try
            {
                // A missing file counts as an empty store: defaults stay and saving is enabled.
                if (!File.Exists(SettingsFilePath))
                {
                    SaveReady = true;
                    _loaded = true;
                    return;
                }

                string json;

                // FileShare.ReadWrite lets this read proceed even while another handle has the
                // file open for writing.
                using (FileStream fs = new FileStream(SettingsFilePath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    json = await sr.ReadToEndAsync();
                }

                using (StringReader sr = new StringReader(json))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    string key = null;

                    while (reader.Read())
                    {
                        object value = reader.Value;

                        if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.EndObject)
                        {
                            continue;
                        }

                        if (value == null)
                        {
                            continue;
                        }

                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            key = reader.Value as string;
                        }
                        else if (!string.IsNullOrWhiteSpace(key))
                        {
                            // Loaded values overwrite existing keys and new keys are added. Unlike
                            // the cloud loader, this one does not filter out a "$type" name.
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

                _loaded = true;
            }
            catch (Exception)
            {
                // parse error ? :
                SaveReady = true;
                // A parse error still enables saving, so a later Save with changes rewrites the
                // file from the current dictionary. Values applied before the error stay.
                Globals.Instance.Events.OnLoadSettingsError(false, "ParseError");
            }            
        }       
    }
}
