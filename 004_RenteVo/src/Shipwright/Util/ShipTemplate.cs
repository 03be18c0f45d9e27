/*
 * Defines the JSON form of a saved ship template and the file operations around it. ShipTemplate
 * holds header fields and a list of ShipTemplateCell entries, and uses Vec3iData so that integer
 * vectors serialize as plain x/y/z objects; Json.NET with snake_case naming writes and reads them.
 * Writing, reading and deleting all pass a template name through GetPathForName, which keeps the
 * resolved file inside the mod's ship_templates data folder. ReadFromDisk accepts only format
 * version 1 and reports failures through an out message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// One block position in template-local integer coordinates; ShipTemplateRotator treats Lx and
    /// Lz as offsets from BoundingBoxMin.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public sealed class ShipTemplateCell
    {
        [JsonProperty("lx")] public int Lx { get; set; }
        [JsonProperty("ly")] public int Ly { get; set; }
        [JsonProperty("lz")] public int Lz { get; set; }

        /// <summary>
        /// The full block code, including any direction suffix that rotation rewrites.
        /// </summary>
        [JsonProperty("block_code")] public string BlockCode { get; set; } = "";

        // Null for cells without block entity state.
        [JsonProperty("be_data_b64", NullValueHandling = NullValueHandling.Ignore)]
        public string BeDataB64 { get; set; }

        // Null for cells with no decor; otherwise face-key -> block code.
        [JsonProperty("decors", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, string> Decors { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public sealed class ShipTemplate
    {
        /// <summary>
        /// Defaults to 1, so a newly built template is written with the only version ReadFromDisk
        /// accepts.
        /// </summary>
        [JsonProperty("template_format_version")] public int TemplateFormatVersion { get; set; } = 1;
        [JsonProperty("captured_at_utc")] public string CapturedAtUtc { get; set; } = "";
        [JsonProperty("template_name")] public string TemplateName { get; set; } = "";
        [JsonProperty("source_volume_size")] public Vec3iData SourceVolumeSize { get; set; } = new Vec3iData();

        /// <summary>
        /// Inclusive cell-coordinate bounds: the rotator derives each extent as max - min + 1 and
        /// afterwards resets the X and Z minimums to 0.
        /// </summary>
        [JsonProperty("bounding_box_min")] public Vec3iData BoundingBoxMin { get; set; } = new Vec3iData();
        [JsonProperty("bounding_box_max")] public Vec3iData BoundingBoxMax { get; set; } = new Vec3iData();

        /// <summary>
        /// Rotation never adds or removes cells, so these counts stay valid after RotateInPlace.
        /// </summary>
        [JsonProperty("be_cell_count")] public int BeCellCount { get; set; }
        [JsonProperty("decor_cell_count")] public int DecorCellCount { get; set; }

        [JsonProperty("original_bow_facing")] public BowDirection OriginalBowFacing { get; set; }

        [JsonProperty("cells")] public List<ShipTemplateCell> Cells { get; set; } = new List<ShipTemplateCell>();

        /// <summary>
        /// Resolves ModData/rentevo/ship_templates under the game's data path through the server
        /// API.
        /// </summary>
        public static string GetTemplatesDir(ICoreServerAPI api)
        {
            return ((ICoreAPICommon)api).GetOrCreateDataPath(
                Path.Combine("ModData", "rentevo", "ship_templates"));
        }

        public static string GetPathForName(ICoreServerAPI api, string name)
        {
            // Both paths are made absolute so that ".." segments are resolved before the
            // containment test. For example, the name "../other" resolves to rentevo/other.json,
            // which fails the prefix test and throws. A name with a subfolder, such as "fleet/a",
            // stays inside the folder and is accepted.
            string dir = Path.GetFullPath(GetTemplatesDir(api));
            string path = Path.GetFullPath(Path.Combine(dir, name + ".json"));
            // A trailing separator is added so that a sibling folder whose name merely starts the
            // same way, such as ship_templates2, cannot pass the prefix test.
            string dirPrefix = dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                               dir.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? dir
                : dir + Path.DirectorySeparatorChar;
            if (!path.StartsWith(dirPrefix, StringComparison.Ordinal))
                throw new ArgumentException($"Template name '{name}' is not valid.", nameof(name));
            return path;
        }

        // Atomic replace (write .tmp, delete prior, rename) so a crashed save
        // doesn't leave a truncated file behind.
        public void WriteToDisk(ICoreServerAPI api)
        {
            // TemplateName goes through the same validation, so an invalid name throws
            // ArgumentException before anything is written.
            string path = GetPathForName(api, TemplateName);
            string tmpPath = path + ".tmp";
            // Indented output with snake_case as the default naming; explicit JsonProperty names
            // on the classes take precedence over the naming strategy.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };
            string json = JsonConvert.SerializeObject(this, settings);
            File.WriteAllText(tmpPath, json);
            // File.Move(string, string) throws if the destination already exists, so the old file
            // is removed first. A stale .tmp file is overwritten by the next WriteAllText and is
            // never listed, because only *.json files are enumerated.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmpPath, path);
        }

        // null on failure (missing file, bad JSON, format-version mismatch);
        // errorMessage populated in each failure branch with an operator-facing reason.
        public static ShipTemplate ReadFromDisk(ICoreServerAPI api, string name, out string errorMessage)
        {
            string path;
            try
            {
                // An invalid name becomes an error message here instead of an exception.
                path = GetPathForName(api, name);
            }
            catch (ArgumentException ex)
            {
                errorMessage = ex.Message;
                return null;
            }
            if (!File.Exists(path))
            {
                errorMessage = $"No template named '{name}' found at {path}.";
                return null;
            }
            try
            {
                string json = File.ReadAllText(path);
                var settings = new JsonSerializerSettings
                {
                    ContractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new SnakeCaseNamingStrategy()
                    }
                };
                var t = JsonConvert.DeserializeObject<ShipTemplate>(json, settings);
                if (t == null)
                {
                    errorMessage = "JSON deserialized to null (file may be empty).";
                    return null;
                }
                // The version is checked only after a full deserialization, so a file of another
                // version must still parse before it is rejected.
                if (t.TemplateFormatVersion != 1)
                {
                    errorMessage = $"Unsupported template_format_version {t.TemplateFormatVersion} " +
                                   $"(this build understands version 1 only).";
                    return null;
                }
                // errorMessage is assigned a non-null string on every path, and an empty string
                // means success.
                errorMessage = "";
                return t;
            }
            catch (Exception ex)
            {
                errorMessage = "Failed to parse template JSON: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns top-level file names without their extension, sorted case-insensitively, or an
        /// empty list if the folder does not exist.
        /// </summary>
        public static List<string> ListTemplateNames(ICoreServerAPI api)
        {
            string dir = GetTemplatesDir(api);
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => n != null)
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns false both for an invalid name and for a missing file, and true only after a
        /// delete; an exception from File.Delete itself propagates to the caller.
        /// </summary>
        public static bool DeleteFromDisk(ICoreServerAPI api, string name)
        {
            string path;
            try
            {
                path = GetPathForName(api, name);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }

    // Embedded in ShipTemplate.SourceVolumeSize / BoundingBoxMin / BoundingBoxMax.
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public sealed class Vec3iData
    {
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }

        /// <summary>
        /// The parameterless constructor yields (0, 0, 0); Json.NET and the property initializers
        /// use it.
        /// </summary>
        public Vec3iData()
        {
        }

        public Vec3iData(Vec3i v)
        {
            X = v.X;
            Y = v.Y;
            Z = v.Z;
        }

        public Vec3iData(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3i ToVec3i()
        {
            return new Vec3i(X, Y, Z);
        }
    }
}
