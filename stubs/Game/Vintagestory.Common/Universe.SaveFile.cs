// Plain stand-in for the game's save file: the world's save data (the keys ISaveGame stores) kept in
// the data folder, written when the world is saved and read at the next start on that folder. The
// world's next entity id is kept with them, so a new entity never takes an id the saved data names.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.Common
{
    public partial class Universe
    {
        /// <summary>Each key with its bytes (base64) in one JSON file.</summary>
        public string SaveFile => Path.Combine(DataPath, "Saves", "standin.json");
        public const string NextEntityIdKey = "game:nextentityid";

        public void LoadSaveData()
        {
            if (!File.Exists(SaveFile)) return;
            foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, byte[]>>(File.ReadAllText(SaveFile))) SaveData[kv.Key] = kv.Value;
            if (SaveData.TryGetValue(NextEntityIdKey, out var next)) Entity.nextId = Math.Max(Entity.nextId, BitConverter.ToInt64(next));
        }

        public void WriteSaveData()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            SaveData[NextEntityIdKey] = BitConverter.GetBytes(Entity.nextId);
            File.WriteAllText(SaveFile, JsonConvert.SerializeObject(SaveData));
        }
    }
}
