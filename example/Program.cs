// Plays the host's part: loads the plug-in as the mod loader does, then plays the game's frames and
// hits on the local player, one step per word on the command line.
using System;
using System.Reflection;
using AutoParry;
using HarmonyLib;

var plugin = new AutoParryPlugin();
typeof(AutoParryPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var player = Player.m_localPlayer = new Player();
var timer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
var held = false;
foreach (var word in args)
{
    switch (word)
    {
        case "hold": held = true; break;
        case "release": held = false; break;
        case "frame": player.UpdateBlock(held, 0.1f); break;
        case "shield": player.m_blocker = new ItemDrop.ItemData(); break;
        case "hit": player.Damage(new HitData { m_blockable = true }); break;
        case "unblockable": player.Damage(new HitData { m_blockable = false }); break;
        default: Console.WriteLine($"unknown step {word}: use hold, release, frame, shield, hit or unblockable"); return 1;
    }

    Console.WriteLine($"{word}: blocking={player.IsBlocking()} timer={timer(player):0.0}");
}

return 0;
