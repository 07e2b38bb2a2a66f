/*
 * Checks the plug-in only through the game's own methods and the files it writes. The static
 * constructor saves a config with DebugLog on, clears the log and runs Awake once, so every test
 * shares the same patches, settings and log file. Each test sets both settings through
 * LocalPlayer, drives UpdateBlock and Damage, then reads the block timer by field reference and
 * counts log messages. Log counts keep growing across tests, so the hit tests compare against a
 * count taken just before the hit.
 */
using System.IO;
using System.Reflection;
using AutoParry;
using HarmonyLib;
using Xunit;

// Harmony patches and the plug-in's settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoParryTests
{
    const string ConfigPath = "BepInEx/config/com.mivovex.autoparry.cfg";
    const string LogPath = "BepInEx/LogOutput.log";
    const string ForcedOnBlock = "forced the parry window on a block (was blocking)";
    const string RaisedBlock = "raised block and forced the parry window for an incoming hit";
    /// <summary>
    /// Gives a writable reference to the private timer, so a test can set it before a step and read
    /// it after.
    /// </summary>
    static readonly AccessTools.FieldRef<Humanoid, float> Timer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

    // Loads the plug-in once, as the loader does, after a user has turned DebugLog on in the file.
    static AutoParryTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Only DebugLog is saved here, so the other two settings must be written back by Bind at
        // their defaults, which the load test checks.
        File.WriteAllText(ConfigPath, "[1 - General]\nDebugLog = true\n");
        // Clearing the log before Awake leaves only this run's messages in it.
        File.Delete(LogPath);
        Method("Awake").Invoke(new AutoParryPlugin(), null);
    }

    /// <summary>
    /// One set of flags finds both the instance Awake and the static TryFieldRef.
    /// </summary>
    static MethodInfo Method(string name) =>
        typeof(AutoParryPlugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

    /// <summary>
    /// A new Player each time keeps block state from earlier tests out, and setting both values
    /// undoes any test that switched a setting off.
    /// </summary>
    static Player LocalPlayer(bool alwaysParry, bool autoBlock)
    {
        AutoParryPlugin.AlwaysParryWhileBlocking.Value = alwaysParry;
        AutoParryPlugin.AutoBlockOnIncomingHit.Value = autoBlock;
        return Player.m_localPlayer = new Player();
    }

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches: two matches give three
    /// pieces, so 2.
    /// </summary>
    static int LogCount(string text) => File.ReadAllText(LogPath).Split(text).Length - 1;

    [Fact]
    public void LoadBindsSettingsAndAttachesBothHooks()
    {
        Assert.Contains("AutoParry: hooks attached (2/2), timer=True, blocking=True, alwaysParry=True, autoBlock=False", File.ReadAllText(LogPath));
        var saved = File.ReadAllLines(ConfigPath);
        Assert.Equal("[1 - General]", saved[0]);
        Assert.Contains("AlwaysParryWhileBlocking = true", saved);
        Assert.Contains("AutoBlockOnIncomingHit = false", saved);
        Assert.Contains("DebugLog = true", saved);
        Assert.Equal(new[] { AutoParryPlugin.Guid }, Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "UpdateBlock")).Owners);
        Assert.Equal(new[] { AutoParryPlugin.Guid }, Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Damage")).Owners);
    }

    [Fact]
    public void MissingFieldLogsAnErrorAndGivesNoRef()
    {
        Assert.Null(Method("TryFieldRef").MakeGenericMethod(typeof(float)).Invoke(null, new object[] { "m_missing" }));
        // Exactly one is expected because no other test asks for m_missing and the log was cleared
        // at load.
        Assert.Equal(1, LogCount("[Error:AutoParry] AutoParry: field m_missing NOT FOUND on Humanoid or its base types"));
    }

    [Fact]
    public void BlockingLocalPlayerKeepsTheParryWindowOpen()
    {
        var player = LocalPlayer(alwaysParry: true, autoBlock: false);
        player.UpdateBlock(true, 0.1f);
        player.UpdateBlock(true, 0.1f);
        // Without the patch the second held frame would give 0 + 0.1 = 0.1, so 0 shows the window
        // is kept open.
        Assert.Equal(0f, Timer(player));
    }

    [Fact]
    public void OthersAndTheSettingOffKeepTheGamesTiming()
    {
        var player = LocalPlayer(alwaysParry: true, autoBlock: false);
        Timer(player) = 1f;
        player.UpdateBlock(false, 0.1f);
        // With block released the timer is left alone, so 1 stays 1.
        Assert.Equal(1f, Timer(player));

        var other = new Humanoid();
        other.UpdateBlock(true, 0.1f);
        other.UpdateBlock(true, 0.1f);
        // Not the local player: 0 on raise, then 0 + 0.1.
        Assert.Equal(0.1f, Timer(other));

        AutoParryPlugin.AlwaysParryWhileBlocking.Value = false;
        player.UpdateBlock(true, 0.1f);
        player.UpdateBlock(true, 0.1f);
        Assert.Equal(0.1f, Timer(player));
    }

    [Fact]
    public void BlockableHitOnBlockingPlayerForcesTheParry()
    {
        var player = LocalPlayer(alwaysParry: true, autoBlock: false);
        player.UpdateBlock(true, 0.1f);
        // Set after raising block, so only Damage can bring it back to 0.
        Timer(player) = 1f;
        var logged = LogCount(ForcedOnBlock);

        player.Damage(new HitData { m_blockable = true });

        Assert.Equal(0f, Timer(player));
        Assert.Equal(logged + 1, LogCount(ForcedOnBlock));
    }

    [Fact]
    public void UnblockableHitsOtherCharactersAndTheSettingOffChangeNothing()
    {
        var player = LocalPlayer(alwaysParry: true, autoBlock: true);
        player.m_blocker = new ItemDrop.ItemData();
        player.UpdateBlock(true, 0.1f);
        Timer(player) = 1f;
        player.Damage(new HitData { m_blockable = false });
        Assert.Equal(1f, Timer(player));

        var other = new Humanoid { m_blocker = new ItemDrop.ItemData() };
        other.Damage(new HitData { m_blockable = true });
        // Not the local player, so no block is raised even with a blocker and a blockable hit.
        Assert.False(other.IsBlocking());

        // Blocking with the setting off: no forced parry, and no auto-block either.
        AutoParryPlugin.AlwaysParryWhileBlocking.Value = false;
        player.Damage(new HitData { m_blockable = true });
        Assert.Equal(1f, Timer(player));
    }

    [Fact]
    public void IncomingHitRaisesBlockWhenCarryingABlocker()
    {
        var player = LocalPlayer(alwaysParry: true, autoBlock: true);
        player.m_blocker = new ItemDrop.ItemData();
        Timer(player) = 1f;
        var logged = LogCount(RaisedBlock);

        player.Damage(new HitData { m_blockable = true });

        // The player was not blocking before the hit, so the hit itself raised block and reset the
        // timer from 1.
        Assert.True(player.IsBlocking());
        Assert.Equal(0f, Timer(player));
        Assert.Equal(logged + 1, LogCount(RaisedBlock));
    }

    [Fact]
    public void NoBlockerOrAutoBlockOffRaisesNoBlock()
    {
        var player = LocalPlayer(alwaysParry: true, autoBlock: true);
        player.Damage(new HitData { m_blockable = true });
        // Auto-block is on but no blocker is carried.
        Assert.False(player.IsBlocking());

        AutoParryPlugin.AutoBlockOnIncomingHit.Value = false;
        player.m_blocker = new ItemDrop.ItemData();
        player.Damage(new HitData { m_blockable = true });
        Assert.False(player.IsBlocking());
    }
}
