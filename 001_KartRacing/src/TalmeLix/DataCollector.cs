/*
 * A singleton store of named int, bool, string and float settings, kept in one serializable struct
 * and saved to or loaded from Savegame.xml in the title's storage location. LoadContent must run
 * first: it creates empty dictionaries, then replaces them with the saved ones if the file exists.
 * Getters without a default return 0, false or "" for a missing key. Getters with a default also
 * store that default, so it is written out on the next SaveData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace TalmeLix
{
    public class DataCollector
    {
        private static DataCollector Self;

        /// <summary>
        /// Holds the four dictionaries; LoadData swaps in a whole new value.
        /// </summary>
        private SaveableData Data;

        private DataCollector() { }

        public static DataCollector Get()
        {
            if (Self == null)
            {
                Self = new DataCollector();
            }
            return Self;
        }

        public void LoadContent()
        {
            Data = new SaveableData();
            Data.IntData = new SerializableDictionary<string, int>();
            Data.BoolData = new SerializableDictionary<string, bool>();
            Data.StringData = new SerializableDictionary<string, string>();
            Data.FloatData = new SerializableDictionary<string, float>();

            LoadData();
        }

        /// <summary>
        /// A missing key is caught as KeyNotFoundException and mapped to the type's default without
        /// adding the key.
        /// </summary>
        public int GetInt(string name) { try { return Data.IntData[name]; } catch (KeyNotFoundException) { return 0; } }
        public bool GetBool(string name) { try { return Data.BoolData[name]; } catch (KeyNotFoundException) { return false; } }
        public string GetString(string name) { try { return Data.StringData[name]; } catch (KeyNotFoundException) { return ""; } }
        public float GetFloat(string name) { try { return Data.FloatData[name]; } catch (KeyNotFoundException) { return 0; } }

        /// <summary>
        /// For example, GetInt("MaxPlayers", 4) with no entry returns 4 and adds MaxPlayers = 4, so
        /// later calls without a default also see 4.
        /// </summary>
        public int GetInt(string name, int defaultValue)
        {
            if (Data.IntData.ContainsKey(name))
            {
                return Data.IntData[name];
            }
            else
            {
                Data.IntData[name] = defaultValue;
                return defaultValue;
            }
        }
        public bool GetBool(string name, bool defaultValue)
        {
            if (Data.BoolData.ContainsKey(name))
            {
                return Data.BoolData[name];
            }
            else
            {
                Data.BoolData[name] = defaultValue;
                return defaultValue;
            }
        }
        public string GetString(string name, string defaultValue)
        {
            if (Data.StringData.ContainsKey(name))
            {
                return Data.StringData[name];
            }
            else
            {
                Data.StringData[name] = defaultValue;
                return defaultValue;
            }
        }
        public float GetFloat(string name, float defaultValue)
        {
            if (Data.FloatData.ContainsKey(name))
            {
                return Data.FloatData[name];
            }
            else
            {
                Data.FloatData[name] = defaultValue;
                return defaultValue;
            }
        }

        public void SetValue(string name, int value) { Data.IntData[name] = value; }
        public void SetValue(string name, bool value) { Data.BoolData[name] = value; }
        public void SetValue(string name, string value) { Data.StringData[name] = value; }
        public void SetValue(string name, float value) { Data.FloatData[name] = value; }
        /// <summary>
        /// Adds one only to an int that already exists; a missing key stays absent.
        /// </summary>
        public void Increment(string name) { try { Data.IntData[name]++; } catch (KeyNotFoundException) { return; } }

        /// <summary>
        /// Deleting the file first means the LoadData inside LoadContent finds nothing, leaving
        /// empty dictionaries.
        /// </summary>
        public void ResetData()
        {
            string filename = Path.Combine(StorageContainer.TitleLocation, "Savegame.xml");
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            LoadContent();
        }

        /// <summary>
        /// Returns false only when the old file cannot be deleted; otherwise the file is rewritten
        /// in full from Data.
        /// </summary>
        public bool SaveData()
        {
            string filename = Path.Combine(StorageContainer.TitleLocation, "Savegame.xml");
            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch
                {
                    return false;
                }
            }
            FileStream fS = File.Open(filename, FileMode.OpenOrCreate);
            XmlSerializer xS = new XmlSerializer(typeof(SaveableData));
            xS.Serialize(fS, Data);
            fS.Close();

            return true;
        }

        /// <summary>
        /// Returns false and leaves Data unchanged when there is no file. The stream is closed even
        /// if deserializing throws, and the exception still propagates.
        /// </summary>
        public bool LoadData()
        {
            string filename = Path.Combine(StorageContainer.TitleLocation, "Savegame.xml");

            if (File.Exists(filename))
            {
                FileStream fS = File.Open(filename, FileMode.Open, FileAccess.Read);
                XmlSerializer xS = new XmlSerializer(typeof(SaveableData));
                try
                {
                    Data = (SaveableData)xS.Deserialize(fS);
                }
                finally
                {
                    fS.Close();
                }
            
                return true;
            }

            return false;
        }


        [Serializable]
        public struct SaveableData
        {
            public SerializableDictionary<string, int> IntData;
            public SerializableDictionary<string, bool> BoolData;
            public SerializableDictionary<string, string> StringData;
            public SerializableDictionary<string, float> FloatData;
        }
    }
}
