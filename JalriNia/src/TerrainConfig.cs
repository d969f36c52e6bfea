/*
 * Loads, checks, upgrades and saves the user's terrain settings as JSON. Read and LoadUser go
 * through Parse, which deserializes with JavaScriptSerializer, validates every location and
 * element, and reports each failure as FormatException; LoadUser turns read, access and format
 * failures into null. A version 2 file is returned as parsed. A version 1 file, with 24 locations
 * in four regions, is merged onto WorldTerrain.Defaults(): its changed location fields are copied
 * over and its elements move to the new x, style and id scheme. SaveUser runs its own output back
 * through Parse before writing through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace JalriNia
{
internal sealed class TerrainConfig
{
    public const int LocationCount = 72;
    public const int LandmarkCount = 9;
    /// <summary>
    /// 1 &lt;&lt; 20 = 1048576; Read compares it with the file length in bytes and Parse with the
    /// text length in chars.
    /// </summary>
    private const int Limit = 1 << 20;
    /// <summary>
    /// 2 is the current layout; 1 starts the conversion at the end of Parse.
    /// </summary>
    public int version { get; set; }
    public TerrainLocation[] locations { get; set; }
    public List<SceneElement> elements { get; set; }

    private static string ConfigFile { get { return Path.Combine(StateStore.UserDirectory, "terrain.json"); } }
    public static TerrainConfig LoadUser()
    {
        // A missing file or folder raises an IOException subclass, so it also yields null; any
        // other exception propagates.
        try { return Read(ConfigFile); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (FormatException) { return null; }
    }
    public static DateTime Timestamp { get { return File.GetLastWriteTimeUtc(ConfigFile); } }
    public static TerrainConfig Read(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (StreamReader reader = new StreamReader(stream))
        {
            // Checked before ReadToEnd, so an oversized file is rejected without reading it in.
            if (stream.Length > Limit) throw new FormatException("配置文件过大。");
            return Parse(reader.ReadToEnd());
        }
    }

    public static TerrainConfig Parse(string data)
    {
        if (data.Length > Limit) throw new FormatException("配置文件过大。");
        // RecursionLimit 8 caps how deeply the JSON may nest.
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 8 };
        TerrainConfig config;
        // Serializer errors are rewrapped so that callers only need to catch FormatException.
        try { config = serializer.Deserialize<TerrainConfig>(data); }
        catch (ArgumentException error) { throw new FormatException("无法读取地形 JSON。", error); }
        catch (InvalidOperationException error) { throw new FormatException("无法读取地形 JSON。", error); }
        catch (OverflowException error) { throw new FormatException("无法读取地形 JSON。", error); }
        // Only version 2 with 72 locations or version 1 with 24 locations passes.
        if (config == null || config.locations == null ||
            ((config.version != 2 || config.locations.Length != LocationCount) &&
             (config.version != 1 || config.locations.Length != 24))) throw new FormatException("地形配置缺少地点或版本不兼容。");
        bool previous = config.version == 1;
        for (int i = 0; i < config.locations.Length; i++)
        {
            TerrainLocation location = config.locations[i];
            int rgb;
            // Ranges are written as !(v >= min) so NaN, for which every comparison is false, is
            // rejected too. pathColor must be '#' followed by six hex digits, so '#00FF00' parses
            // to 65280.
            if (location == null || string.IsNullOrWhiteSpace(location.name) ||
                location.name.Trim().Length > 12 || ContainsControl(location.name) ||
                !(location.water >= 0) || !(location.water <= 1) ||
                !(location.foliage >= 0) || !(location.foliage <= 2) ||
                !(location.relief >= 0.5) || !(location.relief <= 2) ||
                location.landmark < 0 || location.landmark >= LandmarkCount ||
                location.pathColor == null || location.pathColor.Length != 7 || location.pathColor[0] != '#' ||
                !int.TryParse(location.pathColor.Substring(1),
                    NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
                throw new FormatException("第 " + (i + 1) + " 个地点的地形参数无效。");
            // Validation also normalizes: the trimmed name and the parsed color are stored back
            // into the location.
            location.name = location.name.Trim();
            location.PathRgb = rgb;
        }
        // A missing element list counts as empty.
        if (config.elements == null) config.elements = new List<SceneElement>();
        if (config.elements.Count > 4096) throw new FormatException("组件最多 4096 项。");
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (SceneElement item in config.elements)
        {
            // Limits depend on the version: old files allow kinds up to 21 and x below four region
            // widths. style must index an existing location, and only sounds may be wider than
            // 4800.
            if (item == null || string.IsNullOrEmpty(item.id) || item.id.Length > 64 || ContainsControl(item.id) ||
                !ids.Add(item.id) || item.kind < 0 ||
                (int)item.kind > (previous ? 21 : 24) || !(item.x >= 0) ||
                !(item.x < (previous ? Route.RegionWidth * 4 : Route.WorldWidth)) ||
                !(item.y >= 0) || !(item.y <= 94) || item.seed < 0 || !(item.scale >= 0.25) || !(item.scale <= 4) ||
                item.style < 0 || item.style >= config.locations.Length ||
                !(item.width >= 16) || !(item.width <= (item.IsSound ? SceneElement.MaxSoundWidth : 4800)) || !(item.volume >= 0) || !(item.volume <= 2) ||
                !ValidSoundReplacements(item, previous))
                throw new FormatException("场景组件的坐标、尺寸或音量无效。");
        }
        if (!previous) return config;
        // Old files are rebuilt on top of the current defaults rather than returned as read.
        TerrainConfig next = WorldTerrain.Defaults();
        MergePreviousLocations(config, next);
        for (int i = 0; i < config.elements.Count; i++)
        {
            SceneElement item = config.elements[i];
            if (item.removed)
            {
                // A removal marker is kept only if it reads lamp, water, woods or wind, a dash and
                // an in-range old x; anything else is dropped without an error.
                string[] parts = item.id.Split('-');
                int oldX;
                if (parts.Length != 2 || !int.TryParse(parts[1], out oldX) || oldX < 0 ||
                    oldX >= Route.RegionWidth * 4 || (parts[0] != "lamp" && parts[0] != "water" &&
                    parts[0] != "woods" && parts[0] != "wind")) continue;
                item.id = parts[0] + "-" + (int)Biomes.FromPreviousX(oldX, 23040);
                // A marker whose new id is already in next.elements, from the defaults or from an
                // earlier converted marker, is not added.
                if (next.elements.Exists(other => other.id == item.id)) continue;
            }
            else item.id = "+legacy-" + i;
            item.x = Biomes.FromPreviousX(item.x, 23040);
            // Replaced stock ids move like the markers above, so "water-30000" becomes "water-99120".
            if (item.replaces != null)
                for (int r = 0; r < item.replaces.Length; r++)
                {
                    string[] parts = item.replaces[r].Split('-');
                    // int.Parse cannot fail here, because ValidSoundReplacements already required
                    // plain digits after the prefix.
                    item.replaces[r] = parts[0] + "-" + (int)Biomes.FromPreviousX(int.Parse(parts[1], CultureInfo.InvariantCulture), 23040);
                }
            // Same remapping as in MergePreviousLocations: old style 8 (region 1, column 2)
            // becomes 4 × 6 + 2 = 26.
            item.style = Biomes.FromPreviousRegion(item.style / Biomes.PlacesPerBiome) * Biomes.PlacesPerBiome + item.style % Biomes.PlacesPerBiome;
            next.elements.Add(item);
        }
        return next;
    }

    /// <summary>
    /// replaces is optional. When present it holds 1 to 128 ids, only on water, woods or wind
    /// sounds. Each id is the matching prefix plus an unsigned decimal x inside the world of the
    /// file's version.
    /// </summary>
    private static bool ValidSoundReplacements(SceneElement item, bool previous)
    {
        if (item.replaces == null) return true;
        if (item.replaces.Length == 0 || item.replaces.Length > 128) return false;
        string prefix = item.kind == ElementKind.WaterSound ? "water-" :
            item.kind == ElementKind.WoodsSound ? "woods-" :
            item.kind == ElementKind.WindSound ? "wind-" : null;
        if (prefix == null) return false;
        foreach (string id in item.replaces)
        {
            int x;
            // NumberStyles.None allows decimal digits only, so signs, spaces and values past
            // int.MaxValue all fail.
            if (id == null || !id.StartsWith(prefix, StringComparison.Ordinal) ||
                !int.TryParse(id.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out x) ||
                x < 0 || x >= (previous ? Route.RegionWidth * 4 : Route.WorldWidth)) return false;
        }
        return true;
    }

    /// <summary>
    /// The arrays hold the stock version 1 values for the 24 old locations. A field is copied only
    /// where the old file differs from them, so untouched settings take the new defaults; foliage
    /// and relief are always copied.
    /// </summary>
    private static void MergePreviousLocations(TerrainConfig old, TerrainConfig next)
    {
        string[] names = new string[] { "柳湾", "莲塘", "渡口", "水磨村", "芦苇滩", "白鹭堤", "杉林入口", "白桦坡", "林间车站", "猎人小屋", "雾谷", "苔石古道", "野花坡", "麦田", "风车原", "苹果园", "牧草地", "石篱坡", "红岩谷口", "石拱谷", "驿站", "砂岩台地", "仙人掌坡", "红砂渡口" };
        double[] water = new double[] { 0.95, 1, 0.87, 0.82, 0.92, 0.72, 0.04, 0, 0.13, 0, 0.35, 0, 0.02, 0, 0, 0.07, 0, 0, 0, 0, 0, 0, 0, 0.20 };
        // One stock color per old region, indexed by i / 6 and compared without regard to case.
        string[] paths = new string[] { "#8A8171", "#777462", "#9A8C6F", "#AA8D77" };
        int[] landmarks = new int[] { 0, 0, 0, 7, 3, 3, 5, 1, 4, 5, 3, 1, 6, 4, 2, 5, 6, 1, 5, 1, 4, 3, 6, 0 };
        for (int i = 0; i < old.locations.Length; i++)
        {
            TerrainLocation before = old.locations[i];
            TerrainLocation after = next.locations[Biomes.FromPreviousRegion(i / Biomes.PlacesPerBiome) * Biomes.PlacesPerBiome + i % Biomes.PlacesPerBiome];
            if (before.name != names[i]) after.name = before.name;
            if (Math.Abs(before.water - water[i]) > 0.0001) after.water = before.water;
            if (!string.Equals(before.pathColor, paths[i / Biomes.PlacesPerBiome], StringComparison.OrdinalIgnoreCase))
            {
                after.pathColor = before.pathColor;
                // PathRgb moves with pathColor, since Parse has already derived it for the old
                // location.
                after.PathRgb = before.PathRgb;
            }
            after.foliage = before.foliage;
            after.relief = before.relief;
            if (before.landmark != landmarks[i]) after.landmark = before.landmark;
        }
    }

    private static bool ContainsControl(string value)
    {
        foreach (char ch in value) if (char.IsControl(ch)) return true;
        return false;
    }

    public void SaveUser()
    {
        Directory.CreateDirectory(StateStore.UserDirectory);
        string final = ConfigFile;
        string temporary = final + ".tmp";
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Limit };
        string encoded = serializer.Serialize(this);
        // Round-trip check: if the output would not load back, Parse throws FormatException before
        // any file is touched.
        Parse(encoded);
        // The existing file stays in place until the whole text has been written to the temporary
        // file.
        File.WriteAllText(temporary, encoded);
        // File.Replace needs an existing target, so the first save uses File.Move instead.
        if (File.Exists(final)) File.Replace(temporary, final, null);
        else File.Move(temporary, final);
    }
}
}
