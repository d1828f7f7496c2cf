/*
 * Drives the plug-in through a scripted session on the host imitation: it loads the plug-in,
 * places a windmill, sends Start, and runs frames with a processing tick before and after turning
 * the boom, then prints a report. Each command-line argument is split into section, key and value,
 * looked up in the plug-in's configuration and applied as text, and any argument that cannot be
 * looked up ends the run with exit code 2. Idle frames then give the plug-in time to rebuild, and
 * it runs, reports again and destroys the plug-in's object.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

// Loads the plug-in, places a windmill and runs it; then applies each Section.Key=value argument as
// the in-game configuration manager would, runs it again, and unloads the plug-in as the game does on quit.
GameObject manager = Host.LoadPlugin();
var plugin = manager.GetComponent<NordicWindmill.Plugin>();
GameObject windmill = Host.PlaceWindmill();
var mill = windmill.GetComponent<Windmill>();
var smelter = windmill.GetComponent<Smelter>();
// Captured before any plug-in frame, so both reports and the final line can print this one
// renderer's enabled flag.
Renderer original = windmill.transform.Find("New/high").GetComponent<MeshRenderer>();
// The stub engine never calls Start on its own, so the placed windmill gets it by message before
// the first frame.
windmill.SendMessage("Start");
Run(20);
// Turning the boom 30 degrees about y between runs lets the report compare the plug-in head's yaw
// with the boom's.
mill.m_bom.localRotation = Quaternion.Euler(0f, 30f, 0f);
Run(20);
Report("Before the settings");

foreach (string argument in args)
{
    // Both splits stop at the first separator, so a value may hold '=' and a key may hold '.';
    // "Dimensions.HeightMultiplier=2" gives name ["Dimensions", "HeightMultiplier"] and value "2".
    string[] setting = argument.Split('=', 2), name = setting[0].Split('.', 2);
    BepInEx.Configuration.ConfigEntryBase entry = setting.Length == 2 && name.Length == 2 ? Entry(name[0], name[1]) : null;
    if (entry == null)
    {
        Console.Error.WriteLine($"Unknown setting '{argument}': give Section.Key=value, e.g. Dimensions.HeightMultiplier=2");
        // A top-level return sets the process exit code: 2 for a bad argument, 0 at the end.
        return 2;
    }
    entry.SetSerializedValue(setting[1]);
    // BoxedValue is read back after the set, so it shows what the entry now holds, which may
    // differ from the text given.
    Console.WriteLine($"{setting[0]} is now {entry.BoxedValue}");
}
// The plug-in rebuilds 0.15 s of real time after a change.
for (float until = Time.unscaledTime + .2f; Time.unscaledTime < until; Thread.Sleep(10)) Host.Frame(manager, windmill, tick: false);
Run(40);
Report("After the settings");

// Destroying the manager releases its components, which runs the plug-in's OnDestroy; the next
// line shows what that left on the windmill.
Object.Destroy(manager);
Console.WriteLine($"Unloaded: original renderers visible {original.enabled}, visuals left {Host.Visuals(windmill) != null}, seconds per product {smelter.m_secPerProduct}");
return 0;

BepInEx.Configuration.ConfigEntryBase Entry(string section, string key)
{
    try { return plugin.Config[section, key]; }
    catch (System.Collections.Generic.KeyNotFoundException) { return null; }
}

void Run(int ticks)
{
    // Counting from the current total gives only the products made during this run.
    int before = smelter.m_produced;
    for (int i = 0; i < ticks; i++) Host.Frame(manager, windmill);
    Console.WriteLine($"Ran {ticks} frames with a processing tick each: {smelter.m_produced - before} products made");
}

void Report(string title)
{
    Console.WriteLine($"{title}:");
    Transform root = Host.Visuals(windmill);
    // Skip(1) drops the root's own transform, which GetComponentsInChildren lists first.
    Console.WriteLine($"  visuals: {(root ? string.Join(", ", root.GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.name)) : "none")}");
    Console.WriteLine($"  original renderers hidden: {!original.enabled}");
    Console.WriteLine($"  native tower top: {windmill.transform.Find("New/high").GetComponent<MeshFilter>().sharedMesh.bounds.max.y:F3}");
    if (root)
    {
        Transform head = root.Find("NativeYawingHead"), sails = head.Find("NativeSpinningSails");
        Console.WriteLine($"  extended tower top: {root.Find("OriginalExtendedTower").GetComponent<MeshFilter>().sharedMesh.bounds.max.y:F3}");
        Console.WriteLine($"  sails radius: {Host.Radius(sails.Find("BlenderAuthoredSails"), sails):F3} (native {Host.Radius(mill.m_propeller.Find("high"), mill.m_propeller):F3})");
        Console.WriteLine($"  head height {head.position.y:F3} (boom {mill.m_bom.position.y:F3}), yaw {Yaw(head):F1} (boom {Yaw(mill.m_bom):F1})");
        Console.WriteLine($"  sails turned {Turn(sails):F1} (rotor {Turn(mill.m_propeller):F1}), millstones at {root.Find("VisibleNativeMillstones").position} (native {mill.m_grindstone.Find("high").position})");
        Transform box = root.Find("UpperTowerCollision");
        Console.WriteLine($"  upper tower collision: {(box ? $"size {box.GetComponent<BoxCollider>().size} at {box.localPosition}" : "none")}");
    }
    Console.WriteLine($"  seconds per product {smelter.m_secPerProduct}, bake timer {windmill.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_bakeTimer, 0f):F2}, products {smelter.m_produced}");
}

// The heading of a transform's forward axis about y.
static float Yaw(Transform t)
{
    // Atan2(x, z) gives 0 for +z and 90 for +x; after Euler(0, 30, 0) forward is (0.5, 0, 0.866),
    // giving 30.
    Vector3 forward = t.TransformDirection(new Vector3(0f, 0f, 1f));
    return Degrees(forward.x, forward.z);
}

// The turn of a transform's up axis about its parent's z.
static float Turn(Transform t)
{
    // A turn of θ about z moves up to (-sin θ, cos θ), so Atan2(-x, y) gives back θ; a 30 degree
    // turn gives (-0.5, 0.866) and so 30.
    Vector3 up = t.localRotation * Vector3.up;
    return Degrees(-up.x, up.y);
}

static float Degrees(float x, float y) => (float)(Math.Atan2(x, y) * 180 / Math.PI);
