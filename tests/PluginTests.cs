/*
 * Loads the plug-in through Host once per test and drives it with Unity messages and frames. The
 * tests then inspect the rebuilt windmill hierarchy, colliders, settings, smelter timing and log
 * text. Console output is redirected into a StringWriter so the plug-in's log lines can be
 * asserted. Console.Out and the plug-in's static settings are process-wide, so the tests run in
 * one collection without parallelism. Each test destroys the plug-in on disposal, and that
 * destruction is itself tested as unloading.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using NordicWindmill;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Disabling parallelization keeps the global Console redirection and static Plugin settings from
/// interleaving between tests.
/// </summary>
[CollectionDefinition("Plugin", DisableParallelization = true)]
public sealed class PluginCollection { }

// Jobs 1-6: the plug-in loaded and run as the host example joins it.
[Collection("Plugin")]
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The console is kept so Dispose can put it back after the log capture.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new();
    readonly GameObject manager;
    readonly Plugin plugin;

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with a freshly loaded plug-in.
    /// </summary>
    public PluginTests()
    {
        Console.SetOut(log);
        manager = Host.LoadPlugin();
        plugin = manager.GetComponent<Plugin>();
    }

    public void Dispose()
    {
        // Destroying the manager unloads the plug-in: it restores processing times, removes
        // visuals and drops the patch, as the last test shows.
        Object.Destroy(manager);
        Console.SetOut(console);
    }

    static GameObject Started(string name = "windmill(Clone)")
    {
        // Start is the Windmill method the plug-in patches, so sending it triggers the rebuild.
        GameObject windmill = Host.PlaceWindmill(name);
        windmill.SendMessage("Start");
        return windmill;
    }

    /// <summary>
    /// Values go through serialization, so the entry's own parsing and limits apply.
    /// </summary>
    void Set(string section, string key, string value) => plugin.Config[section, key].SetSerializedValue(value);

    // Runs frames until the plug-in's 0.15 s rebuild delay has passed.
    void Settle()
    {
        Thread.Sleep(200);
        manager.SendMessage("Update");
    }

    static float NativeHeight(GameObject windmill)
    {
        Transform rotor = windmill.GetComponent<Windmill>().m_propeller;
        // The native hub height is 5.7 plus the rotor's "high" radius in the rotor's frame. The
        // lift is this height times the multiplier minus one, which is 0.55 at the default 1.55
        // and 1 at 2.
        return 5.7f + Host.Radius(rotor.Find("high"), rotor);
    }

    static float TowerTop(GameObject windmill) =>
        Host.Visuals(windmill).Find("OriginalExtendedTower").GetComponent<MeshFilter>().sharedMesh.bounds.max.y;

    static bool OriginalShown(GameObject windmill) => windmill.transform.Find("New/high").GetComponent<MeshRenderer>().enabled;

    static float BakeTimer(GameObject windmill) => windmill.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_bakeTimer, 0f);

    [Fact]
    public void LoadBindsTheSettingsAppliesThePatchesAndLogsReady()
    {
        // These are the defaults bound at load.
        Assert.Equal(new object[] { true, 1.55f, 1.5852476f, true, 1f },
            new[] { ("General", "Enabled"), ("Dimensions", "HeightMultiplier"), ("Dimensions", "BladeRadiusMultiplier"),
                ("Collision", "UpperTowerCollision"), ("Processing", "SpeedMultiplier") }.Select(s => plugin.Config[s.Item1, s.Item2].BoxedValue));
        Set("Dimensions", "HeightMultiplier", "9");
        Set("Dimensions", "BladeRadiusMultiplier", "0.1");
        Set("Processing", "SpeedMultiplier", "1000");
        // Out-of-range values are limited, so 9 becomes 3, 0.1 becomes 0.5 and 1000 becomes 100.
        Assert.Equal((3f, .5f, 100f), (Plugin.Height.Value, Plugin.Blades.Value, Plugin.ProcessingSpeed.Value));
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(Windmill), "Start")).Owners);
        Assert.Contains("[Info   :Nordic Windmill] Nordic Windmill 0.1.0 ready", log.ToString());
    }

    [Fact]
    public void StartRebuildsTheWindmillTaller()
    {
        GameObject windmill = Started();
        var mill = windmill.GetComponent<Windmill>();
        float lift = NativeHeight(windmill) * .55f;
        Transform visuals = Host.Visuals(windmill), head = visuals.Find("NativeYawingHead"), sails = head.Find("NativeSpinningSails");
        Assert.Equal(6f + lift, TowerTop(windmill), 3);
        Assert.Equal(5.7f + lift, head.position.y, 3);
        Assert.NotNull(head.Find("UnmodifiedNativeHeadAndVane"));
        Assert.NotNull(visuals.Find("VisibleNativeMillstones"));
        // The sails get the native radius times the default blade multiplier.
        Assert.Equal(Host.Radius(mill.m_propeller.Find("high"), mill.m_propeller) * 1.5852476f, Host.Radius(sails.Find("BlenderAuthoredSails"), sails), 3);
        Transform box = visuals.Find("UpperTowerCollision");
        Assert.Equal(lift, box.GetComponent<BoxCollider>().size.y, 4);
        // The box spans the lift and is centred at 3.76 + lift/2, so it starts at the rail.
        Assert.Equal(3.76f + lift / 2, box.localPosition.y, 4);
        // The original high mesh and the LOD group are switched off once visuals exist.
        Assert.False(OriginalShown(windmill) || windmill.GetComponent<LODGroup>().enabled);
        // The rotor area effect, blade collider and first sound loop move up with the head.
        Assert.All(new[] { mill.m_propellerAOE.transform, head.Find("bladecollider"), mill.m_sfxLoops[0].transform },
            moved => Assert.Equal(5.7f + lift, moved.position.y, 3));
        Assert.True(head.GetComponentsInChildren<BoxCollider>(true).Single().enabled);
        Assert.Contains("nativeHeight=", log.ToString());
        Assert.DoesNotContain("[Error", log.ToString());
    }

    // The sails keep the blade multiple of a rotor scaled within the windmill, measured in their own frames.
    [Fact]
    public void AScaledRotorGetsSailsOfTheSameMultiple()
    {
        GameObject windmill = Host.PlaceWindmill();
        Transform rotor = windmill.GetComponent<Windmill>().m_propeller;
        // The rotor is scaled before Start, and both radii are taken in their own frames.
        rotor.localScale = Vector3.one * 1.5f;
        windmill.SendMessage("Start");
        Transform sails = Host.Visuals(windmill).Find("NativeYawingHead/NativeSpinningSails");
        Assert.Equal(Host.Radius(rotor.Find("high"), rotor) * 1.5852476f, Host.Radius(sails.Find("BlenderAuthoredSails"), sails), 3);
    }

    // Without New/high, too narrow to measure, or too short to cross the rail.
    [Theory]
    [InlineData(0f, 0f)]
    [InlineData(.1f, 1f)]
    [InlineData(1f, .5f)]
    public void AWindmillThatCannotBeMeasuredKeepsItsOriginal(float width, float height)
    {
        GameObject windmill = Host.PlaceWindmill();
        Transform tower = windmill.transform.Find("New/high");
        // A zero width stands for the case where the tower cannot be found, so the object is
        // renamed instead.
        if (width == 0f) tower.name = "other";
        tower.localScale = new Vector3(width, height, width);
        windmill.SendMessage("Start");
        // A failed measurement adds no visuals, keeps the LOD group and every renderer enabled,
        // and logs an error.
        Assert.Null(Host.Visuals(windmill));
        Assert.True(windmill.GetComponent<LODGroup>().enabled);
        Assert.All(windmill.GetComponentsInChildren<MeshRenderer>(true), r => Assert.True(r.enabled));
        Assert.Contains("[Error  :Nordic Windmill]", log.ToString());
    }

    [Fact]
    public void OtherPiecesAreLeftAlone()
    {
        // Only the plain windmill name is handled, so neither the visuals nor the timing are
        // touched here.
        GameObject piece = Started("windmill_large(Clone)");
        Host.Frame(manager, piece);
        Assert.Null(piece.GetComponent<NordicVisual>());
        Assert.Equal(10f, piece.GetComponent<Smelter>().m_secPerProduct);
    }

    [Fact]
    public void TheHeadFollowsTheBoomTheSailsTheRotorAndTheMillstonesTheGrindstone()
    {
        GameObject windmill = Started();
        var mill = windmill.GetComponent<Windmill>();
        mill.m_bom.localRotation = Quaternion.Euler(0f, 50f, 0f);
        mill.m_grindstone.localPosition = new Vector3(.2f, 1.3f, 0f);
        Host.Frame(manager, windmill);
        Transform head = Host.Visuals(windmill).Find("NativeYawingHead");
        Vector3 forward = new(0f, 0f, 1f);
        // After one frame, the head matches the boom's yaw, the sails match the rotor's up axis,
        // and the millstones sit on the grindstone's high.
        Assert.Equal(0f, (head.TransformDirection(forward) - mill.m_bom.TransformDirection(forward)).magnitude, 4);
        Assert.Equal(5.7f + NativeHeight(windmill) * .55f, head.position.y, 3);
        Assert.Equal(0f, (head.Find("NativeSpinningSails").TransformDirection(Vector3.up) - mill.m_propeller.TransformDirection(Vector3.up)).magnitude, 4);
        Assert.NotEqual(Quaternion.identity, mill.m_propeller.localRotation);
        Assert.Equal(0f, (Host.Visuals(windmill).Find("VisibleNativeMillstones").position - mill.m_grindstone.Find("high").position).magnitude, 4);
    }

    [Fact]
    public void AChangedSettingRebuildsAfterTheDelayAndUnchangedOnesDoNot()
    {
        GameObject windmill = Started();
        Transform first = Host.Visuals(windmill);
        Set("Dimensions", "HeightMultiplier", "2");
        manager.SendMessage("Update");
        // An Update straight after the change keeps the first visuals, because the rebuild waits
        // for the delay.
        Assert.True(first);
        Settle();
        // The destroyed visuals compare as false in Unity.
        Assert.False(first);
        Assert.Equal(6f + NativeHeight(windmill), TowerTop(windmill), 3);
        Transform second = Host.Visuals(windmill);
        Set("Processing", "SpeedMultiplier", "3");
        Set("Dimensions", "HeightMultiplier", "2.5");
        // Changing the speed does not rebuild, nor does a height that changes and then returns to
        // its value.
        Set("Dimensions", "HeightMultiplier", "2");
        Settle();
        Assert.True(second);
        Set("General", "Enabled", "false");
        Settle();
        Assert.Null(Host.Visuals(windmill));
        Assert.True(OriginalShown(windmill));
        // Disabling puts the blade collider back under the boom.
        Assert.True(windmill.GetComponent<Windmill>().m_bom.Find("bladecollider").IsChildOf(windmill.GetComponent<Windmill>().m_bom));
    }

    [Fact]
    public void SpeedScalesTheWindmillsSecondsAndRescalesItsProgress()
    {
        GameObject windmill = Started(), smelter = Started("smelter(Clone)");
        for (int i = 0; i < 4; i++) Host.Frame(manager, windmill);
        Set("Processing", "SpeedMultiplier", "4");
        Host.Frame(manager, windmill);
        Host.Frame(manager, smelter);
        // Four frames give progress 4. At speed 4 the product time drops from 10 to 2.5, progress
        // scales by 2.5/10 to 1, and the frame then adds 1.
        Assert.Equal((2.5f, 4f * .25f + 1f), (windmill.GetComponent<Smelter>().m_secPerProduct, BakeTimer(windmill)));
        Assert.Equal(10f, smelter.GetComponent<Smelter>().m_secPerProduct);
        Set("General", "Enabled", "false");
        Host.Frame(manager, windmill);
        // Disabling scales the progress of 2 by 10/2.5 to 8, and the frame adds 1.
        Assert.Equal((10f, 2f * 4f + 1f), (windmill.GetComponent<Smelter>().m_secPerProduct, BakeTimer(windmill)));
    }

    [Theory]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    [InlineData(0f)]
    [InlineData(-2f)]
    public void AnUnusableMultiplierCountsAsOne(float multiplier) => Assert.Equal(10f, ProcessingTiming.Duration(10f, multiplier));

    [Fact]
    public void ProgressIsRescaledByNewOverOldOnlyWhenBothArePositive()
    {
        // 6 × 2.5 / 10 = 1.5; a zero old value or a NaN new value leaves the progress unchanged.
        Assert.Equal(1.5f, ProcessingTiming.Progress(6f, 10f, 2.5f));
        Assert.Equal(6f, ProcessingTiming.Progress(6f, 0f, 2.5f));
        Assert.Equal(6f, ProcessingTiming.Progress(6f, 10f, float.NaN));
    }

    [Fact]
    public void UnloadRestoresProcessingRemovesThePatchesAndTheVisuals()
    {
        GameObject windmill = Started();
        Set("Processing", "SpeedMultiplier", "2");
        for (int i = 0; i < 3; i++) Host.Frame(manager, windmill);
        Object.Destroy(manager);
        // Unloading puts back the 10-second time, and the 6 is the three frames' progress rescaled
        // by 10/5.
        Assert.Equal((10f, 6f), (windmill.GetComponent<Smelter>().m_secPerProduct, BakeTimer(windmill)));
        Assert.Null(Host.Visuals(windmill));
        Assert.True(OriginalShown(windmill));
        GameObject later = Started();
        Host.Frame(manager, later);
        // After unloading, a windmill placed later is left untouched because the patch is gone.
        Assert.Null(later.GetComponent<NordicVisual>());
        Assert.Equal(10f, later.GetComponent<Smelter>().m_secPerProduct);
    }
}
