/*
 * Binds the preview's user settings to a BepInEx configuration file in five numbered sections, and
 * keeps the names of the older sections that settings were moved from. PreviewConfig's constructor
 * calls Section before each group of Bind calls. Those two methods share a cursor: _section names
 * the section being filled and _order counts the settings bound in it so far, which gives every
 * setting its place in the setting manager. Some entries also get SettingChanged handlers that
 * push a new value into the glow, portal effects or archive storage at once. One of these,
 * ApplyBlobLimit, also runs at the end of the constructor so that storage starts with the loaded
 * value.
 */
namespace PortalPreview;

using BepInEx.Configuration;
using UnityEngine;

// Setting-manager attributes: visibility and order of a setting.
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Left null for visible settings so that only hidden ones carry a value; Bind sets it to false
    /// when browsable is false.
    /// </summary>
    public bool? Browsable;
    /// <summary>
    /// Filled by Bind with values that fall as settings are bound: 1000, 999, 998 and so on within
    /// each section.
    /// </summary>
    public int? Order;
}

// Configuration sections with the older sections the settings moved from.
internal static class Sections
{
    /// <summary>
    /// These texts are the section headers in the file. LegacySettings looks saved values up under
    /// these constants, so a changed text would no longer find values saved under the old one, and
    /// the settings would start from their defaults.
    /// </summary>
    internal const string General = "1 - General";
    internal const string Views = "2 - Portal views";
    internal const string Effects = "3 - Effects";
    internal const string Quality = "4 - Quality";
    internal const string Snapshots = "5 - Snapshots";
    /// <summary>
    /// Sections of older releases. Old sends Enabled, Hardware profile and Settings version to
    /// OldGeneral and every other key to OldPreview; MoveSections and AliasSections use it to find
    /// a setting's old value.
    /// </summary>
    internal const string OldGeneral = "General";
    internal const string OldPreview = "Portal preview";

    // Section an older release gave a setting.
    internal static string Old(string key)
        => key == "Enabled" || key == "Hardware profile" || key == "Settings version" ? OldGeneral : OldPreview;
}

/// <summary>
/// Holds one ConfigEntry per user setting, read elsewhere as PortalPreviewPlugin.Cfg. Each entry is
/// bound once, in the constructor, so building a second instance on the same file would bind the
/// same definitions again.
/// </summary>
internal class PreviewConfig
{
    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<HardwareProfileSetting> HardwareProfile;
    /// <summary>
    /// A new file gets 4. MigrateIndividualLimits, MigrateHiddenGeometry and MigratePreviewQuality
    /// skip when the saved number is at least 2, 3 or 4 respectively, and each sets it to 4 once it
    /// has run.
    /// </summary>
    public readonly ConfigEntry<int> SettingsVersion;
    public readonly ConfigEntry<float> FrozenPortalRadius;
    /// <summary>
    /// 0 means the hardware profile decides. MigrateIndividualLimits sets this, Max visible portals
    /// and Max resident snapshots to 0 in files older than version 2, unless the saved profile
    /// keeps individual limits.
    /// </summary>
    public readonly ConfigEntry<int> FrozenPortalResolution;
    public readonly ConfigEntry<bool> FrozenPortalAdaptiveResolution;
    public readonly ConfigEntry<PreviewQualitySetting> PreviewQuality;
    public readonly ConfigEntry<int> FrozenPortalMaxVisible;
    public readonly ConfigEntry<int> FrozenPortalMaxResident;
    public readonly ConfigEntry<bool> FrozenPortalAlwaysVisible;
    public readonly ConfigEntry<bool> FrozenPortalOneSided;
    public readonly ConfigEntry<float> FieldOfView;
    public readonly ConfigEntry<float> FrozenPortalApproachRadius;
    public readonly ConfigEntry<float> FrozenPortalRevealSeconds;
    public readonly ConfigEntry<int> FrozenPortalMaxRenderers;
    public readonly ConfigEntry<int> FrozenPortalMaxUniqueVertices;
    /// <summary>
    /// Replaces the old Portal preview/Capture mode setting. MigrateRenamed and CarryOver convert a
    /// saved mode into this value through SnapshotUpdatesMigration.
    /// </summary>
    public readonly ConfigEntry<SnapshotUpdates> SnapshotUpdates;
    public readonly ConfigEntry<float> FrozenPortalPostTeleportDelay;
    public readonly ConfigEntry<bool> FrozenPortalShaderReconstruction;
    public readonly ConfigEntry<PortalEdgeStyle> FrozenPortalEdgeStyle;
    public readonly ConfigEntry<float> FrozenPortalEdgeWidth;
    public readonly ConfigEntry<float> FrozenPortalEdgeStrength;
    public readonly ConfigEntry<bool> FrozenPortalEdgeSmoke;
    public readonly ConfigEntry<bool> HideGamePortalEffect;
    public readonly ConfigEntry<bool> CustomGlowColor;
    public readonly ConfigEntry<Color> GlowColor;
    public readonly ConfigEntry<bool> FollowTimeOfDay;
    public readonly ConfigEntry<bool> MovingWeather;
    public readonly ConfigEntry<bool> PortalAtmosphere;
    public readonly ConfigEntry<float> PortalAtmosphereDensity;
    public readonly ConfigEntry<int> PanoramaResolution;
    public readonly ConfigEntry<HiddenGeometryMode> HiddenGeometry;
    public readonly ConfigEntry<bool> LimitBlobSize;

    /// <summary>
    /// Kept so that Bind can register entries after the constructor has stored it.
    /// </summary>
    private readonly ConfigFile _cfg;
    /// <summary>
    /// Cursor state set by Section and read by Bind; it only means something while the constructor
    /// runs.
    /// </summary>
    private string _section;
    private int _order;

    /// <summary>
    /// Writes a static limit on PortalArchiveStorage, so the setting acts on every archive read or
    /// written afterwards rather than only on this instance.
    /// </summary>
    private void ApplyBlobLimit() => PortalArchiveStorage.MaxBlobBytes = LimitBlobSize.Value ? PortalArchiveStorage.DefaultMaxBlobBytes : PortalArchiveStorage.UnlimitedBlobBytes;

    private void Section(string section)
    {
        _section = section;
        // Restarting the count makes the first setting of every section get Order 1000 again.
        _order = 0;
    }

    // Every setting gets an order value so the setting manager keeps the written order instead of sorting.
    private ConfigEntry<T> Bind<T>(string key, T value, string description, AcceptableValueBase acceptable = null, bool browsable = true)
    {
        // The postfix increment uses the count before it goes up. The third setting of a section
        // gets 1000 - 2 = 998, and the counter is then 3.
        ConfigurationManagerAttributes attributes = new() { Order = 1000 - _order++ };
        // Only hidden settings get an explicit Browsable, so visible ones keep the manager's
        // default behaviour.
        if (!browsable) attributes.Browsable = false;
        // The entry is created under the current _section. If the file already holds a value for
        // this section and key, that value is loaded; otherwise the default given here is used.
        return _cfg.Bind(_section, key, value, new ConfigDescription(description, acceptable, attributes));
    }

    public PreviewConfig(ConfigFile cfg)
    {
        // Must be set before the first Bind, which registers entries through it.
        _cfg = cfg;

        // The literal must stay equal to Sections.General, because LegacySettings reads and
        // migrates this section's keys through the constant.
        Section("1 - General");
        Enabled = Bind("Enabled", true,
            "Show the place a portal leads to inside its frame: a frozen 3D capture with its lighting, kept on disk. How often a scene is replaced is set by Snapshot updates. Console: frozenportal on/off/status/clear/refresh.");
        HardwareProfile = Bind("Hardware profile", HardwareProfileSetting.Auto,
            "Limits that depend on the machine: portal image resolution, portal views, resident snapshots and how long captures are kept. Auto picks Low/Medium/High/Ultra from video memory, RAM and CPU threads, leaving a reserve for the game and other programs (the preview's video memory stays around a fifth of the card on Low and Medium, a third on High and Ultra). Resolution, Max visible portals and Max resident snapshots set above 0 replace the profile's value for that setting only. Custom, from older versions, works like Auto. Auto also times a few view updates in play: over 12 ms each it uses resolution 768 and Medium quality, over 24 ms resolution 512 and at most 3 views (settings left at 0/Auto only). The log and 'frozenportal status' show the detected hardware and the values in use.");
        // Hidden from the setting manager because only the migrations in LegacySettings are meant
        // to change it.
        SettingsVersion = Bind("Settings version", 4, "Format of this file, for updates of the mod; do not change.", browsable: false);

        Section("2 - Portal views");
        FrozenPortalAlwaysVisible = Bind("Always visible", false, "True: show portal views at any distance while in view. False: activate on approach.");
        FrozenPortalApproachRadius = Bind("Approach radius", 15f, "Player distance in metres to activate a view (1-100). Used when Always visible is false.");
        FrozenPortalOneSided = Bind("One-sided view", false,
            "True: show the view only from the portal's front, the side travellers come out of; from behind the portal looks as it does without the preview. False: both sides show the destination (the back shows what lies behind the exit).");
        FieldOfView = Bind("Field of view", 1f,
            "How wide the view through a portal is (1-3). 1: a true window, the opening shows what you would see through it. 2: about twice as wide, as if your eye were half as far from the opening; the destination looks smaller and farther away and shifts less as you move. Applies at once.",
            new AcceptableValueRange<float>(1f, 3f));
        FrozenPortalRevealSeconds = Bind("Spiral duration", 1.2f, "Seconds for spiral appearance/disappearance (0-5). Zero switches instantly.");
        FrozenPortalMaxVisible = Bind("Max visible portals", 0,
            "Maximum simultaneous portal views (1-16; larger values are clamped). Nearest visible portals have priority. Each costs video memory and, while you move, render time. 0 follows the hardware profile: 2 Low, 4 Medium, 6 High, 8 Ultra.");

        Section("3 - Effects");
        CustomGlowColor = Bind("Custom glow color", false,
            "Give every portal's glow the Glow color: its runes, light, visible flames and sparks, and the Glow edge style. Brightness, activation and fades stay the game's; fog and edge smoke keep their own colors. Works with portal views switched off too. Only your client sees it. False: the game's own colors. Applies at once.");
        // Both the switch and the colour subscribe, because a change to either one changes the
        // glow that PortalGlow.ApplyAll gives every portal.
        CustomGlowColor.SettingChanged += delegate { PortalGlow.ApplyAll(); };
        GlowColor = Bind("Glow color", new Color(1f, 0.42f, 0.12f, 1f), "The portal glow color used when Custom glow color is on (RGB; alpha is ignored). Applies at once.");
        GlowColor.SettingChanged += delegate { PortalGlow.ApplyAll(); };
        PortalAtmosphere = Bind("Portal atmosphere", true,
            "A little of the far side's air comes out of an open portal: its mist, snow, embers or dust (not rain or ground mist), with the game's own effects, slowly towards you. A portal leading under a roof lets out nothing. Needs scenes captured by this version (older ones are captured again on the next visit).");
        PortalAtmosphereDensity = Bind("Portal atmosphere density", 0.3f,
            "How much of the far side's air comes out of a portal, 0.1-20 (1: snow, dust and embers about 20 a second, mist puffs 0.6 a second). Applies at once.", new AcceptableValueRange<float>(0.1f, 20f));
        MovingWeather = Bind("Moving weather", true,
            "Animate rain and snow inside outdoor portal views. Off saves a little GPU time. Uses Shader reconstruction and scenes captured with this option enabled; existing scenes keep frozen weather until the next local visit/capture. Follows destination weather when Follow time of day is on, otherwise captured weather. Roofs use a coarse saved height map. No sound or effects on the player.");
        FollowTimeOfDay = Bind("Follow time of day", true,
            "Light each portal's view for the time of day and the weather at its destination now, as the game would light that place: sun and shadows, ambient light, fog and the sky. The distant landscape and clouds were captured as images and are only tinted; falling rain or snow stays as captured. Dungeon interiors keep their captured lighting. False keeps every view exactly as it was captured.");
        HideGamePortalEffect = Bind("Hide game flames and fog", true,
            "Hide the flames, the dark swirling fog and the sparks drawn into the opening of the game's own effect in a connected portal, with or without the portal view. Its runes, light and sound stay. Applies at once.");
        // Reapplies the hide choice to every portal effect at once, which the description calls
        // "Applies at once".
        HideGamePortalEffect.SettingChanged += delegate { PortalEffects.ApplyAll(); };
        FrozenPortalEdgeStyle = Bind("Edge style", PortalEdgeStyle.Ripple,
            "How the picture itself is painted near the frame, with Shader reconstruction (flat, on the opening; Edge smoke is the volumetric one). Smoke: grey smoke drifting along the frame and curling in. Vortex: it sinks into slowly turning dark smoke, like the game's own portal swirl. Glow: it darkens into a thin flickering band of fire colour. Ripple: it wavers near the frame as if seen through water or hot air. None: the picture as captured, cut at the frame.");
        FrozenPortalEdgeWidth = Bind("Edge width", 1f,
            "Width of the decorated band relative to the style's own (0.25-3): about 30% of the way from the centre to the frame for Vortex and Smoke, 14% for Glow, 22% for Ripple.");
        FrozenPortalEdgeStrength = Bind("Edge strength", 1f, "Strength of the edge style (0-2).");
        FrozenPortalEdgeSmoke = Bind("Edge smoke", true,
            "Smoke puffs along the seam where the portal's view meets the frame, in the world in front of and behind the opening, drifting slowly around it.");

        Section("4 - Quality");
        PreviewQuality = Bind("Preview quality", PreviewQualitySetting.Auto,
            "How often a visible portal renders its destination again as you move (its main cost; the image stays sharp at every level). High: every 0.3 m while moving, Medium: every 0.6 m, both once more where you stop; with several portals in sight only the largest on screen does so while you move, the others once you stop. Low: never; the view is drawn from the one capture taken at the opening, so parallax up close is less exact. Auto: Medium on the Low hardware profile, High otherwise. Applies with Shader reconstruction on.");
        FrozenPortalResolution = Bind("Resolution", 0,
            "Maximum portal image height, clamped to 128-2048. With shader reconstruction the view is captured at twice this density (up to 4096 px) when the eye moves; values above 1024 make those frames costlier. 0 follows the hardware profile: 512 Low, 768 Medium, 1024 High, 1536 Ultra.");
        FrozenPortalAdaptiveResolution = Bind("Adaptive resolution", true,
            "Match the rendered image to the portal's size on screen, up to Resolution. This keeps the exact scene and parallax while avoiding excess pixels farther from the frame.");
        PanoramaResolution = Bind("Panorama resolution", 0,
            "Pixels per quarter turn of the distant landscape and clouds behind a portal's scene, used for new captures. 0 follows the hardware profile: 512 for Low and Medium, 1024 for High and Ultra. 2048 is about as sharp as the screen at 1440p but makes each capture about a second longer and the view of each visible portal use about 100 MB more video memory. Existing captures keep theirs until captured again.",
            new AcceptableValueList<int>(0, 512, 1024, 2048));
        FrozenPortalRadius = Bind("Radius", 64f, "Near 3D snapshot radius in metres, clamped to 32-128. Scene and grass are frozen; the lighting follows Follow time of day.");
        HiddenGeometry = Bind("Hidden geometry", HiddenGeometryMode.Auto,
            "When a scene is captured, leave out what its portal's opening cannot show from either side (the rest of a base behind a wall close in front of the exit). Hidden objects that can shade what is seen stay as shadows only. Image updates get 5-10% cheaper on real bases, up to a quarter with a wall close in front; a capture takes 1-2 s longer, and a thin crack between wall pieces can show sky instead of what lies behind it, a few pixels at some angles. Auto: On with the Low and Medium hardware profiles, Off with High and Ultra; On or Off replaces the profile's choice. Applies to new captures (frozenportal refresh recaptures).");
        FrozenPortalShaderReconstruction = Bind("Shader reconstruction", true,
            "Draw portal views from a frozen colour and depth capture with the mod's shader instead of rendering the destination scene every frame. The scene is rendered again only after the eye moves about 0.3 m (Preview quality). Portal cameras are used when this is off or the shader cannot run on this GPU.");

        Section("5 - Snapshots");
        // The type is written out with its namespace because inside this class the name
        // SnapshotUpdates refers to the field.
        SnapshotUpdates = Bind("Snapshot updates", PortalPreview.SnapshotUpdates.WhenChanged,
            "How often a portal's saved scene is replaced. WhenChanged: when you leave through the portal and something around it was built, removed, grown or dug since its last capture. EveryTrip: every time you leave through it (except within two minutes of a capture made since you arrived there). Once: never, until 'frozenportal refresh' next to it. In every mode a capture runs under the teleport's loading screen (adding up to about a second to it), except for linked portals standing next to each other, which are captured at once. Replaces Capture mode (DuringTeleport becomes EveryTrip, OnFirstLink WhenChanged).");
        FrozenPortalPostTeleportDelay = Bind("Post teleport delay", 2.5f,
            "Seconds after arrival before portal snapshots may load or render (0-10). This keeps copied portal scenes out of the destination object's streaming and terrain-rebuild window. The portal you step out of is prepared under the loading screen and shown at once.");
        FrozenPortalMaxResident = Bind("Max resident snapshots", 0,
            "Snapshots kept in RAM (2-128; the effective value is at least Max visible portals + 1). Disk snapshots are retained. 0 follows the hardware profile: 4 Low, 8 Medium, 12 High, 16 Ultra.");
        FrozenPortalMaxRenderers = Bind("Max captured renderers", 20000,
            "Maximum visual objects per snapshot (1000-100000). A larger base needs a larger limit.");
        FrozenPortalMaxUniqueVertices = Bind("Max unique vertices", 8000000,
            "Maximum vertices in distinct copied meshes (100000-32000000). Repeated building meshes count once.");
        LimitBlobSize = Bind("Limit archive blob size", true,
            "Keep each piece of a saved scene (one mesh, texture or buffer) under 256 MB. Off raises it to about 2 GB, the most the file format holds: a scene with a larger piece is saved and loaded instead of failing. The limit also stops a damaged scene file from allocating gigabytes; with it off such a file can run out of memory instead of being rejected. Applies at once.");
        // Runs after LimitBlobSize is bound, because it reads that entry's Value. Running it here
        // makes the static limit match the loaded setting before any change event fires; the
        // handler below keeps the two in step afterwards.
        ApplyBlobLimit();
        LimitBlobSize.SettingChanged += delegate { ApplyBlobLimit(); };
    }
}
