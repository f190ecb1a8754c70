/*
 * These tests drive the respawn plug-in against the stubbed game: they kill avatars, run frames
 * and check the chat countdown and the health that follows. xUnit builds the LoadedPlugin fixture
 * once, before any test, and the class constructor resets the static game state for each test. Run
 * then drives Update and the clock, and the tests check its chat lines and the avatars' health.
 * The stub clock is static and never reset, so each test starts at a later real time, and every
 * console line from the run builds up in one shared log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AutoRespawn;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in as the loader starts it, once for the whole run: Harmony's patches are process-wide.
public sealed class LoadedPlugin
{
    public readonly StringWriter Log = new StringWriter();
    public readonly AutoRespawnPlugin Plugin = new AutoRespawnPlugin();

    public LoadedPlugin()
    {
        // Redirecting before Awake captures the plug-in's startup lines, and every later console
        // write, chat included, also lands in this log.
        Console.SetOut(Log);
        Plugin.SendMessage("Awake");
    }
}

public class AutoRespawnTests : IClassFixture<LoadedPlugin>
{
    /// <summary>
    /// Each entry is Run's frame number, then the message; the first appears during the second
    /// frame.
    /// </summary>
    private static readonly string[] Countdown =
    {
        "2: Respawn in 60 seconds", "20: Respawn in 40 seconds", "40: Respawn in 20 seconds",
        "50: Respawn in 10 seconds", "55: Respawn in 5 seconds"
    };

    private readonly LoadedPlugin loaded;

    public AutoRespawnTests(LoadedPlugin loaded)
    {
        this.loaded = loaded;
        // xUnit makes a new instance per test, so resetting these statics here stops one test's
        // level, multiplayer or host setting reaching the next.
        GameDirector.instance = new GameDirector();
        SemiFunc.Multiplayer = false;
        SemiFunc.Level = "Level";
        PhotonNetwork.IsMasterClient = true;
    }

    // The frame loop, one second a frame: each avatar's Update, then the clock. Returns the first avatar's chat
    // lines with the second they came at.
    private static List<string> Run(int seconds, params PlayerAvatar[] players)
    {
        List<string> lines = new List<string>();
        for (int second = 1; second <= seconds; second++)
        {
            foreach (PlayerAvatar player in players)
            {
                player.SendMessage("Update");
            }
            // Update runs before the clock moves, so a coroutine that comes due this second
            // resumes inside Advance, after that frame's Update calls.
            Time.Advance(1f);
            // Only messages added since the last frame are copied, tagged with this frame's
            // number; a message sent during frame 2 becomes "2: ...". Only the first avatar's chat
            // is read.
            while (lines.Count < players[0].chatMessages.Count)
            {
                lines.Add(second + ": " + players[0].chatMessages[lines.Count]);
            }
        }
        return lines;
    }

    private static PlayerAvatar Die()
    {
        PlayerAvatar player = new PlayerAvatar();
        // In the stub, PlayerDeath calls PlayerDeathRPC, which calls PlayerDeathDone, so one call
        // reaches every patched death hook.
        player.PlayerDeath(0);
        return player;
    }

    [Fact]
    public void LoadsPatchesFiveMethodsAndKeepsThemAfterOnDestroy()
    {
        string log = loaded.Log.ToString();
        Assert.Contains("Iniciando Auto Respawn 1.0.9.", log);
        Assert.Contains("Detección preparada desde PlayerAvatar.Update y deadSet.", log);
        foreach (string method in new[] { "Update", "PlayerDeath", "PlayerDeathRPC", "PlayerDeathDone", "ReviveRPC" })
        {
            Assert.Contains("Parche activo: PlayerAvatar." + method + Environment.NewLine, log);
        }
        Assert.Contains("Parches: 5", log);

        loaded.Plugin.SendMessage("OnDestroy");
        PlayerAvatar player = Die();
        // Runs 61 frames because, as the next test shows, the heal to 50 shows only one frame
        // after the 60-frame countdown.
        Run(61, player);
        Assert.Equal(50, player.playerHealth.health);
    }

    [Fact]
    public void DeathAloneCountsDownOnceThroughEveryHookAndRevivesWith50()
    {
        PlayerAvatar player = Die();
        Assert.Equal(Countdown, Run(60, player));
        // A health of 1 is what the stub's ReviveRPC sets, so the revive has happened by frame 60,
        // and the heal follows a frame later.
        Assert.Equal(1, player.playerHealth.health);
        Run(1, player);
        Assert.Equal(50, player.playerHealth.health);
    }

    [Fact]
    public void RevivedAnotherWayStopsTheCountdown()
    {
        PlayerAvatar player = Die();
        Run(3, player);
        player.Revive(false);
        Run(60, player);
        // Only the message from the first three frames remains, and health stays at the 1 that
        // ReviveRPC set, so no heal came.
        Assert.Single(player.chatMessages);
        Assert.Equal(1, player.playerHealth.health);
    }

    [Fact]
    public void DeathSeenOnlyInUpdateAndTwoPlayersDeadAtOnceAreBothRevived()
    {
        PlayerAvatar seenInUpdate = new PlayerAvatar();
        // Setting deadSet by reflection skips PlayerDeath, so only the patched Update can notice
        // this death.
        typeof(PlayerAvatar).GetField("deadSet", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(seenInUpdate, true);
        PlayerAvatar other = Die();
        Assert.Equal(Countdown, Run(61, seenInUpdate, other));
        Assert.Equal(50, seenInUpdate.playerHealth.health);
        Assert.Equal(50, other.playerHealth.health);
    }

    [Theory]
    [InlineData("Arena")]
    [InlineData("Shop")]
    public void NoCountdownForADeathInTheArenaOrTheShop(string level)
    {
        SemiFunc.Level = level;
        PlayerAvatar player = Die();
        Assert.Empty(Run(61, player));
        // Health 0 is what PlayerDeathRPC left, so neither a revive nor a heal happened.
        Assert.Equal(0, player.playerHealth.health);
    }

    [Fact]
    public void ReachingTheShopCancelsTheCountdown()
    {
        PlayerAvatar player = Die();
        Run(3, player);
        SemiFunc.Level = "Shop";
        Run(60, player);
        Assert.Single(player.chatMessages);
        Assert.Equal(0, player.playerHealth.health);
    }

    [Fact]
    public void InMultiplayerOnlyTheHostCountsDown()
    {
        SemiFunc.Multiplayer = true;
        PhotonNetwork.IsMasterClient = false;
        PlayerAvatar onClient = Die();
        Assert.Empty(Run(61, onClient));

        PhotonNetwork.IsMasterClient = true;
        PlayerAvatar onHost = Die();
        // Although the clock has moved on during the client run, the lines still match, because
        // Run numbers frames from 1.
        Assert.Equal(Countdown, Run(61, onHost));
        Assert.Equal(50, onHost.playerHealth.health);
    }

    [Fact]
    public void WithoutGameDirectorTheErrorIsLoggedAndALaterDeathStillCountsDown()
    {
        GameDirector.instance = null;
        PlayerAvatar player = Die();
        // The log is checked right after Die, before any frame runs, so the error comes from the
        // death call itself.
        Assert.Contains("No se pudo iniciar el contador: GameDirector.instance es nulo.", loaded.Log.ToString());
        Assert.Empty(Run(61, player));

        GameDirector.instance = new GameDirector();
        // The same avatar dies again, now with a director set.
        player.PlayerDeath(0);
        Run(61, player);
        Assert.Equal(50, player.playerHealth.health);
    }
}
