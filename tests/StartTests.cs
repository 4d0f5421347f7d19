/*
 * Checks plug-in start-up two ways: inside this test run, where the shared host has run Awake and
 * Start, and in the example program run as its own process without the other mods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Pelsavex.EpicLootAdjustments.Tests;

public class StartTests
{
    [Fact]
    public void AwakeBindsPatchesAndReportsReady()
    {
        // Touching World runs its static constructor, so the host starts once and later tests
        // reuse it.
        World.Start();
        Assert.True(Plugin.IsInitialized);
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)));
        Assert.Contains(patches.Postfixes, p => p.owner == "com.pelsavex.epiclootadjustments");
        // Reads the whole log from mark 0, since the message was written during host start-up.
        Assert.Contains("Ready. Mapped " + LootMappings.CreatureZones.Count + " creatures.", World.LogSince(0));
    }

    [Fact]
    public void ExampleWithoutOtherModsSkipsTheirFeaturesAndStillStarts()
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Climbs four folders from the test output and reuses its last two folder names, so both
        // builds match.
        string example = Path.Combine(baseDir.Parent.Parent.Parent.Parent.FullName, "example", "bin", baseDir.Parent.Name, baseDir.Name, "Example.dll");
        var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{example}\" --no-mods") { RedirectStandardOutput = true });
        // Reading all output before WaitForExit keeps a full pipe from blocking the child.
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("SeneaL UI was not found. Magic item slot background fix is skipped.", output);
        Assert.Contains("BetterArchery is not loaded yet. Quiver enchant compatibility will retry when ObjectDB loads.", output);
        Assert.Contains("Ready. Mapped", output);
        Assert.Contains("Greyling drops MaceIron x0", output);
        Assert.DoesNotContain("Could not", output);
    }
}
