// Plain stand-in for the game's save file: the world's save data (the keys ISaveGame stores) kept in
// the data folder, written when the world is saved and read at the next start on that folder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Vintagestory.Common
{
    public partial class Universe
    {
        /// <summary>Each key with its bytes (base64) in one JSON file.</summary>
        public string SaveFile => Path.Combine(DataPath, "Saves", "standin.json");

        public void LoadSaveData()
        {
            if (!File.Exists(SaveFile)) return;
            foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, byte[]>>(File.ReadAllText(SaveFile))) SaveData[kv.Key] = kv.Value;
        }

        public void WriteSaveData()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            File.WriteAllText(SaveFile, JsonConvert.SerializeObject(SaveData));
        }
    }
}
