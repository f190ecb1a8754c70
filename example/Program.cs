// The host's part: loads the plug-in as the loader does, lets a player die alone in a normal level
// and runs the frame loop until the countdown is over.
using System;
using AutoRespawn;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        AutoRespawnPlugin plugin = new AutoRespawnPlugin();
        plugin.SendMessage("Awake");
        GameDirector.instance = new GameDirector();

        PlayerAvatar player = new PlayerAvatar();
        player.PlayerDeath(0);
        while (Time.realtimeSinceStartup < 61f)
        {
            player.SendMessage("Update");
            Time.Advance(0.25f);
        }
        Console.WriteLine("Salud del jugador: " + player.playerHealth.health);
    }
}
