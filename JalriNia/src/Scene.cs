/*
 * Holds the fixed world tables and the scene element model. Biomes splits a location index into a
 * biome row and a column (index / 6 and index % 6). It maps world x to a biome through
 * Route.Region and returns per-biome water, tree, exposure and footing values. It also moves x
 * positions and region numbers from the older four-region layout into the current one.
 * SceneElement is one placed item or sound whose public properties are its JSON fields; it derives
 * a footprint, a depth layer, a bounding box and a sound falloff from them.
 */
using System;
using System.Drawing;

namespace JalriNia
{
internal static class Biomes
{
    /// <summary>
    /// Every per-biome table below has one row per biome in the same order, so a row index is used
    /// directly as a Biome value.
    /// </summary>
    public const int Count = 12;
    /// <summary>
    /// Gives 12 × 6 = 72 locations; location index i belongs to biome i / 6 at column i % 6.
    /// </summary>
    public const int PlacesPerBiome = 6;
    public static readonly string[] Names = new string[]
    {
        "礁石海岸", "芦苇湖畔", "风车花田", "乡野铁道",
        "白桦林地", "红枫林径", "樱花古道", "幽深竹海",
        "晶簇溶洞", "极地雪原", "云海浮岛", "沙丘荒漠"
    };

    /// <summary>
    /// Four landmarks per biome; Label and HasTrailOpening pick a column with seed % GetLength(1).
    /// </summary>
    public static readonly string[,] Landmarks = new string[,]
    {
        { "沙滩生锈巨锚", "红白条纹灯塔", "浅滩鲸鱼骨架", "玻璃浮球风铃架" },
        { "半沉木船残骸", "浅水孤立拱门", "栈道尽头凉亭", "木质水车磨坊" },
        { "巨型木制风车磨坊", "花海白色三角钢琴", "草帽木质稻草人", "蔷薇木栅栏拱门" },
        { "孤立自动贩卖机", "无人木质候车亭", "锈蚀跨线天桥", "铁路道口信号灯" },
        { "青苔木牌路标", "穿行式空心巨树", "藤蔓石鹿雕塑", "林间废旧树屋" },
        { "老式铁皮邮筒", "矮墙小石像", "古枫木板秋千", "单孔石砌拱桥" },
        { "千本鸟居长廊", "石制手水舍", "木制绘马祈福架", "千年垂枝樱王" },
        { "青苔石灯笼阵列", "竹筒引水泉", "盘根巨树树精", "油纸伞青苔土坡" },
        { "通天青色巨晶柱", "暗河矮石拱桥", "悬空断轨矿车", "钟乳石水琴阵" },
        { "积雪红色电话亭", "冰川巨兽遗骸", "岩石露天温泉池", "尖顶观测木屋" },
        { "倒塌符文石柱", "悬浮旋转方碑", "天空金属竖琴架", "悬崖半圆观景台" },
        { "倾斜古代日晷", "月牙形绿洲水潭", "天然砂岩巨拱门", "半埋古代巨像头颅" }
    };

    public static readonly int[,] Palette = new int[,]
    {
        { 7577007, 5865108, 7575189, 12888708, 8686450, 5467752, 13747881 },
        { 7703201, 5732483, 6716777, 10257000, 5732193, 4088405, 10858101 },
        { 11375018, 8822139, 11775865, 10849134, 7768408, 5466704, 13213884 },
        { 9410208, 7769992, 8753788, 8749692, 6384984, 5658953, 11250309 },
        { 8232355, 6326140, 6126947, 9340785, 5469787, 4022355, 10464883 },
        { 11705238, 9728616, 10647378, 10517591, 9331280, 6572867, 14918248 },
        { 11051190, 9339803, 9078647, 10984070, 8222823, 5924953, 15118013 },
        { 8428955, 5602931, 4746847, 7833728, 4812383, 2970703, 9351032 },
        { 3426136, 2831688, 3426133, 5464948, 3623253, 2504779, 6931399 },
        { 11123407, 8560313, 13031647, 13688546, 11650512, 9481916, 15462639 },
        { 11450326, 8887741, 12764340, 13684673, 10794681, 8493234, 15129539 },
        { 13870476, 12225650, 13609592, 12886641, 12555617, 9925719, 15123341 }
    };

    /// <summary>
    /// Private, so lookups go through Place with a flat location index.
    /// </summary>
    private static readonly string[,] Places = new string[,]
    {
        { "潮痕滩", "锚沙湾", "望灯堤", "潮间驿", "鲸骨浅滩", "浮球木栈" },
        { "芦风岸", "白鹭湾", "水中石门", "湖心栈桥", "磨坊水口", "静水堤" },
        { "薰衣草坡", "磨坊长畦", "白琴花径", "蝶田驿", "稻草人花圃", "蔷薇篱" },
        { "碎石路基", "田边电线", "老木站台", "跨线桥", "信号道口", "远塔田埂" },
        { "绒毛草坡", "苔牌径", "空心古桦", "白桦小站", "石鹿坡", "树屋丘" },
        { "红叶口", "邮筒坡", "石墙林径", "枫火驿", "秋千古树", "干溪拱桥" },
        { "落樱入口", "鸟居长廊", "花瓣手水", "樱驿", "绘马庭", "垂枝坡" },
        { "笋石路", "石灯小径", "竹泉谷", "雾竹驿", "盘根庭", "纸伞坡" },
        { "隧道口", "青晶暗河", "石拱水湾", "地下驿", "断轨坡", "水琴岩廊" },
        { "冰晶丘", "红亭荒原", "冰川骨壁", "雪原驿", "热泉岩池", "观测台" },
        { "云山栈口", "石柱残垣", "浮碑云台", "浮岛驿", "风弦谷", "半圆崖台" },
        { "迎风沙脊", "日晷丘", "弯月绿洲", "沙海驿", "巨拱沙脊", "古像滩" }
    };

    /// <summary>
    /// Index is an old-layout region from 0 to 3 and the value is the biome it now maps to, so old
    /// region 1 lands in biome 4.
    /// </summary>
    private static readonly int[] PreviousRegions = new int[] { 1, 4, 2, 11 };
    /// <summary>
    /// Example: i = 13 reads row 2, column 1; any i from 72 up, or below 0, throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static string Place(int i) { return Places[i / PlacesPerBiome, i % PlacesPerBiome]; }
    public static int SectionCount { get { return TerrainConfig.LocationCount; } }
    /// <summary>
    /// The region number from Route.Region is cast to Biome as is, with no range check.
    /// </summary>
    public static Biome At(double x) { return (Biome)Route.Region(x); }
    /// <summary>
    /// Takes a location index, not a biome, so the value can differ inside one biome: for Bamboo
    /// and Dunes only the location in column 2 gets the higher value. Biomes not listed have no
    /// water.
    /// </summary>
    public static double Water(int i)
    {
        switch ((Biome)(i / PlacesPerBiome))
        {
            case Biome.Coast: return 0.73;
            case Biome.Lake: return 0.99;
            case Biome.Cave: return 0.81;
            case Biome.Bamboo: return i % PlacesPerBiome == 2 ? 0.32 : 0.08;
            case Biome.Dunes: return i % PlacesPerBiome == 2 ? 0.16 : 0.00;
            default: return 0;
        }
    }
    /// <summary>
    /// Biomes not listed get 0.
    /// </summary>
    public static double Trees(Biome kind)
    {
        switch (kind)
        {
            case Biome.Birch:
            case Biome.Maple:
            case Biome.Bamboo: return 0.87;
            case Biome.Sakura:
            case Biome.Snow: return 0.64;
            case Biome.Lake: return 0.33;
            case Biome.Flowers:
            case Biome.Railway: return 0.11;
            default: return 0;
        }
    }
    /// <summary>
    /// Every biome not listed shares the 0.21 fallback.
    /// </summary>
    public static double Exposure(Biome kind)
    {
        switch (kind)
        {
            case Biome.Snow:
            case Biome.Clouds:
            case Biome.Dunes: return 0.78;
            case Biome.Coast: return 0.58;
            case Biome.Cave: return 0.05;
            default: return 0.21;
        }
    }
    public static Footing Surface(double x)
    {
        // Scales the density sample for seed 439 by 7 and truncates it, so a density of 0.35 gives
        // phase 2. Coast, Lake and Railway use the phase to change footing along x.
        int phase = (int)(SceneryField.Density(x, 439) * 7);
        switch (At(x))
        {
            case Biome.Coast: return phase == 2 ? Footing.Wood : Footing.WetSand;
            case Biome.Lake: return phase == 4 ? Footing.Shallows : Footing.Wood;
            // Railway turns to wood for phases 5 and up.
            case Biome.Railway: return phase >= 5 ? Footing.Wood : Footing.Gravel;
            case Biome.Maple: return Footing.Leaves;
            case Biome.Sakura: return Footing.Petals;
            case Biome.Bamboo: return Footing.Slate;
            case Biome.Cave: return Footing.HollowStone;
            case Biome.Snow: return Footing.Snow;
            case Biome.Clouds: return Footing.Marble;
            case Biome.Dunes: return Footing.Sand;
            case Biome.Flowers: return Footing.FlowerSoil;
            default: return Footing.Grass;
        }
    }
    /// <summary>
    /// Throws for a region outside 0 to 3.
    /// </summary>
    public static int FromPreviousRegion(int region) { return PreviousRegions[region]; }
    public static double FromPreviousX(double x, int oldWidth)
    {
        int region = (int)(x / oldWidth);
        // With the old width 23040 the offset inside the region is kept. Any other width recenters
        // it so the old section's midpoint lands at 11520: x = 9000 and oldWidth = 4000 give
        // region 2 and section 11520 + 1000 − 2000 = 10520.
        double section = oldWidth == 23040 ? x % oldWidth : 11520 + x % oldWidth - oldWidth / 2.0;
        // Example with oldWidth 23040: x = 50000 gives region 2 and section 3960, and old region 2
        // maps to biome 2, so the result is 2 × RegionWidth + 3960.
        return FromPreviousRegion(region) * Route.RegionWidth + section;
    }
    public static int LandmarkX(int biome, int landmark)
    {
        // Start of the biome's region plus SceneryField's offset for that landmark.
        return biome * Route.RegionWidth + SceneryField.LandmarkOffset(biome, landmark);
    }
}

/// <summary>
/// JavaScriptSerializer reads and writes only the public lower-case properties; the internal
/// members are derived from them and are not stored.
/// </summary>
internal sealed class SceneElement
{
    internal const int MinSoundWidth = 16;
    /// <summary>
    /// TerrainConfig checks a sound's width against this upper bound and every width against 16.
    /// </summary>
    internal const int MaxSoundWidth = 23040;
    /// <summary>
    /// Indexed by the ElementKind integer value; TerrainConfig accepts kinds 0 to 24, one for each
    /// of these 25 entries.
    /// </summary>
    private static readonly string[] Names = new string[]
    {
        "远山", "砂岩台地", "阔叶树", "松树", "白桦", "草丛", "石拱", "小屋", "谷仓", "瞭望塔", "风车", "水磨坊",
        "栈桥", "围栏", "路灯", "水声", "树叶和鸟鸣", "风声", "引擎", "脚步", "起跳", "落地",
        "地貌植被与陈设", "专属地标", "前景剪影"
    };
    /// <summary>
    /// An id that starts with '+' marks an added element (see IsDefault).
    /// </summary>
    public string id { get; set; }
    public ElementKind kind { get; set; }
    public double x { get; set; }
    public double y { get; set; }
    public double scale { get; set; }
    public double width { get; set; }
    public double volume { get; set; }
    /// <summary>
    /// Holds a location index; style / 6 is used as the biome throughout this class.
    /// </summary>
    public int style { get; set; }
    public int seed { get; set; }
    public bool removed { get; set; }
    /// <summary>
    /// Selects the flat-topped falloff in SoundStrength instead of Acoustics.Source.
    /// </summary>
    public bool interval { get; set; }
    public string[] replaces { get; set; }
    public static string Name(ElementKind value) { return Names[(int)value]; }
    /// <summary>
    /// Example: a Signature with style 20 and seed 9 shows Landmarks[3, 1]; every other kind shows
    /// its Names entry.
    /// </summary>
    internal string Label { get { return kind == ElementKind.Signature ? Biomes.Landmarks[style / Biomes.PlacesPerBiome, seed % Biomes.Landmarks.GetLength(1)] : Name(kind); } }
    /// <summary>
    /// Relies on the sound kinds forming one run from WaterSound to LandSound; cues are the tail of
    /// that run from StepSound.
    /// </summary>
    internal bool IsSound { get { return kind >= ElementKind.WaterSound && kind <= ElementKind.LandSound; } }
    internal bool IsCue { get { return IsSound && kind >= ElementKind.StepSound; } }
    /// <summary>
    /// The sound span is centered on x, so width 400 at x = 1000 covers 800 to 1200.
    /// </summary>
    internal double SoundStart { get { return x - width / 2; } }
    internal double SoundEnd { get { return x + width / 2; } }
    internal double SoundStrength(double offset)
    {
        if (!interval) return Acoustics.Source(offset, width / 2);
        // The ramp is 80 wide, or a quarter of the width for spans under 320, so the rising and
        // falling ramps never overlap.
        double transition = Math.Min(80, width / 4);
        double edge = SceneryField.Clamp((width / 2 - Math.Abs(offset)) / transition);
        // Smoothstep of the clamped edge value: 0 at edge 0, 1 at edge 1, flat at both ends.
        // Example: width 400 and offset 180 give (200 − 180) / 80 = 0.25 and 0.0625 × 2.5 =
        // 0.15625.
        return edge * edge * (3 - 2 * edge);
    }
    internal bool IsForeground { get { return kind == ElementKind.Foreground; } }
    /// <summary>
    /// Foreground silhouettes scroll faster than the rest of the scene.
    /// </summary>
    internal double Parallax { get { return IsForeground ? 1.29 : 1; } }
    /// <summary>
    /// Row counts come from the art helpers for trees, foreground silhouettes, non-waypoint biome
    /// props and signatures; every other kind, waypoint props included, reports 0 and is then
    /// placed by y alone.
    /// </summary>
    internal int FootRows
    {
        get
        {
            if (kind == ElementKind.Tree || kind == ElementKind.Pine || kind == ElementKind.Birch) return SceneryInk.TreeFootRows(this);
            Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
            if (IsForeground) return SceneryInk.SilhouetteFootRows(biome, seed);
            if (kind == ElementKind.BiomeProp && !id.StartsWith("waypoint-", StringComparison.Ordinal)) return BiomeArt.RegionalFootRows(biome, seed, false);
            if (kind == ElementKind.Signature) return BiomeArt.LandmarkFootRows(this, biome);
            return 0;
        }
    }
    internal double FootY { get { int rows = FootRows; return rows == 0 ? y : BottomRow(rows); } }
    /// <summary>
    /// Last row the art covers. Example: y = 60.4 with 5 rows at scale 1.5 gives 60 + 8 − 1 = 67.
    /// </summary>
    private double BottomRow(int rows) { return Math.Round(y) + Math.Ceiling(rows * scale) - 1; }
    internal SceneDepth Depth
    {
        get
        {
            int rows = FootRows;
            // Elements with foot rows are split only at row 65 and never become Roadside.
            if (rows > 0) return BottomRow(rows) <= 65 ? SceneDepth.Background : SceneDepth.Foreground;
            if (IsForeground) return SceneDepth.Foreground;
            if (kind == ElementKind.Mountain || IsSound) return SceneDepth.Background;
            double bottom = Math.Round(y);
            // Roadside is left only for a rounded y of exactly 66 with no trail opening; at 65 an
            // opening moves the element to the foreground.
            if (bottom > 66 || bottom >= 65 && HasTrailOpening()) return SceneDepth.Foreground;
            return bottom <= 65 ? SceneDepth.Background : SceneDepth.Roadside;
        }
    }
    /// <summary>
    /// True for arches and for four fixed biome and landmark pairs among signatures.
    /// </summary>
    private bool HasTrailOpening()
    {
        if (kind == ElementKind.Arch) return true;
        if (kind != ElementKind.Signature) return false;
        Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
        int landmark = seed % Biomes.Landmarks.GetLength(1);
        return biome == Biome.Birch && landmark == 1 || biome == Biome.Dunes && landmark == 2 ||
            biome == Biome.Sakura && landmark == 0 || biome == Biome.Flowers && landmark == 3;
    }
    /// <summary>
    /// Stock elements have plain ids; Parse gives converted additions '+legacy-' ids, so they are
    /// not default.
    /// </summary>
    internal bool IsDefault { get { return !id.StartsWith("+", StringComparison.Ordinal); } }
    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares the replaces array with the original.
    /// </summary>
    internal SceneElement Copy() { return (SceneElement)MemberwiseClone(); }
    internal static SceneElement Make(string id, ElementKind kind, double x, double y, int style, int seed, double scale = 1, double width = 180, double volume = 1)
    {
        // x is wrapped with Route.Wrap; removed and interval start false and replaces starts null.
        return new SceneElement { id = id, kind = kind, x = Route.Wrap(x), y = y, style = style, seed = seed, scale = scale, width = width, volume = volume };
    }
    /// <summary>
    /// The box is centered on x and runs height × scale up from y and drop × scale below it.
    /// </summary>
    internal RectangleF Bounds()
    {
        int halfWidth, height;
        switch (kind)
        {
            case ElementKind.Mountain: halfWidth = 75; height = 55; break;
            case ElementKind.Mesa: halfWidth = 39; height = 34; break;
            case ElementKind.Tree:
            case ElementKind.Pine:
            case ElementKind.Birch: halfWidth = 29; height = 58; break;
            // Plants in biome 8 get a wider box.
            case ElementKind.Plant: halfWidth = style / Biomes.PlacesPerBiome == 8 ? 62 : 24; height = 28; break;
            case ElementKind.Dock:
            case ElementKind.Fence: halfWidth = 30; height = 14; break;
            case ElementKind.Windmill: halfWidth = 22; height = 49; break;
            case ElementKind.Tower: halfWidth = 13; height = 45; break;
            case ElementKind.Lamp: halfWidth = 13; height = 25; break;
            case ElementKind.BiomeProp: halfWidth = 57; height = 64; break;
            case ElementKind.Signature: halfWidth = 82; height = 68; break;
            case ElementKind.Foreground: halfWidth = 55; height = 74; break;
            default: halfWidth = 27; height = 30; break;
        }
        int drop = kind == ElementKind.Signature ? 21 : kind == ElementKind.Watermill ? 5 : 2;
        // Example: a Tree at (100, 60) with scale 1 gives left 71, top 2, width 58 and height 60.
        return new RectangleF((float)(x - halfWidth * scale), (float)(y - height * scale), (float)(halfWidth * 2 * scale), (float)((height + drop) * scale));
    }
}
}
