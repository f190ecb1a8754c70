// Stand-in for the game's own classes that the plug-in uses: the player, its health, the director and the run's state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
#pragma warning disable CS0414 // read by the plug-in through reflection
    private bool deadSet;
#pragma warning restore CS0414
    public PlayerHealth playerHealth = new PlayerHealth();
    public readonly List<string> chatMessages = new List<string>();

    private void Update()
    {
    }

    // Harmony patches these at run time; an inlined call would skip the patch, as the game's runtime never does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int cause)
    {
        PlayerDeathRPC(cause);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int cause)
    {
        deadSet = true;
        playerHealth.health = 0;
        PlayerDeathDone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathDone()
    {
    }

    public void Revive(bool effects)
    {
        ReviveRPC(effects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool effects)
    {
        deadSet = false;
        playerHealth.health = 1;
    }

    public void ChatMessageSend(string message)
    {
        Console.WriteLine("[Chat " + Time.realtimeSinceStartup + " s] " + message);
        chatMessages.Add(message);
    }
}

public class PlayerHealth
{
    private const int MaxHealth = 100;
    public int health = MaxHealth;

    public void HealOther(int amount, bool effects)
    {
        health = Math.Min(health + amount, MaxHealth);
    }
}

public class GameDirector : MonoBehaviour
{
    // Null until the game sets it.
    public static GameDirector instance;
}

// The current run's state; the host part sets it.
public static class SemiFunc
{
    public static bool Multiplayer;
    public static string Level = "Level";

    public static bool IsMultiplayer()
    {
        return Multiplayer;
    }

    public static bool RunIsArena()
    {
        return Level == "Arena";
    }

    public static bool RunIsShop()
    {
        return Level == "Shop";
    }
}
