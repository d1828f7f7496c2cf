using System;
using System.Linq;
using UnityEngine;

// The host's part, shared by the example and the tests: loading the plug-in as BepInEx does, placing a
// windmill piece as the game does, with only the children the plug-in reads, and running frames.
public static class Host
{
    public static GameObject LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<NordicWindmill.Plugin>();
        return manager;
    }

    // A tower from y 0 to 6 whose sides cross the rail at 3.76, a boom at 5.7 holding the head, the
    // blade collider, a sound loop, the blade damage area and a rotor of radius about 3, and a grindstone.
    public static GameObject PlaceWindmill(string name = "windmill(Clone)", float secondsPerProduct = 10f)
    {
        var root = new GameObject(name);
        var mill = root.AddComponent<Windmill>();
        root.AddComponent<Smelter>().m_secPerProduct = secondsPerProduct;
        root.AddComponent<ZNetView>();
        root.AddComponent<LODGroup>();
        Display(Child(Child(root.transform, "New"), "high"), Prism(8, 1.4f, 0f, 6f));
        mill.m_bom = Child(root.transform, "bom", new Vector3(0f, 5.7f, 0f));
        Display(Child(mill.m_bom, "high"), Prism(4, .9f, -.6f, .6f));
        Child(mill.m_bom, "bladecollider").gameObject.AddComponent<BoxCollider>();
        mill.m_sfxLoops = new[] { Child(mill.m_bom, "sfx_loop").gameObject.AddComponent<AudioSource>() };
        mill.m_propellerAOE = Child(mill.m_bom, "propeller_aoe", new Vector3(0f, 0f, 1.2f)).gameObject;
        mill.m_propeller = Child(mill.m_bom, "propeller", new Vector3(0f, 0f, 1.2f));
        Display(Child(mill.m_propeller, "high"), Sails(3f));
        mill.m_grindstone = Child(root.transform, "grindstone", new Vector3(0f, 1f, 0f));
        Display(Child(mill.m_grindstone, "high"), Prism(8, .5f, 0f, .3f));
        return root;
    }

    // One frame: Update to the plug-in and the windmill; with tick, also one second of processing.
    public static void Frame(GameObject manager, GameObject windmill, bool tick = true)
    {
        manager.SendMessage("Update");
        windmill.SendMessage("Update");
        if (tick) windmill.SendMessage("UpdateSmelter");
    }

    public static Transform Visuals(GameObject windmill) => windmill.transform.Find("NordicWindmill_Visuals");

    // The largest distance of a mesh's vertices from the frame's z axis.
    public static float Radius(Transform display, Transform frame) =>
        display.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => frame.InverseTransformPoint(display.TransformPoint(v)))
            .Max(p => new Vector2(p.x, p.y).magnitude);

    static Transform Child(Transform parent, string name, Vector3 position = default)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = position;
        return child;
    }

    static void Display(Transform target, Mesh mesh)
    {
        target.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        target.gameObject.AddComponent<MeshRenderer>();
    }

    // The sides of an upright prism, a quad each.
    static Mesh Prism(int sides, float radius, float bottom, float top)
    {
        var points = new Vector3[sides * 4];
        var triangles = new int[sides * 6];
        Vector3 Corner(int k) => new((float)Math.Cos(k * 2 * Math.PI / sides) * radius, 0f, (float)Math.Sin(k * 2 * Math.PI / sides) * radius);
        for (int i = 0; i < sides; i++)
        {
            Vector3 p = Corner(i), q = Corner(i + 1);
            Quad(points, triangles, i, p + Vector3.up * bottom, p + Vector3.up * top, q + Vector3.up * top, q + Vector3.up * bottom);
        }
        return Build(points, triangles);
    }

    // Four flat blades in the rotor's xy plane.
    static Mesh Sails(float radius)
    {
        var points = new Vector3[16];
        var triangles = new int[24];
        for (int i = 0; i < 4; i++)
        {
            Quaternion turn = Quaternion.Euler(0f, 0f, i * 90f);
            Quad(points, triangles, i, turn * new Vector3(-.25f, .3f, 0f), turn * new Vector3(-.25f, radius, 0f),
                turn * new Vector3(.25f, radius, 0f), turn * new Vector3(.25f, .3f, 0f));
        }
        return Build(points, triangles);
    }

    static void Quad(Vector3[] points, int[] triangles, int i, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        points[i * 4] = a; points[i * 4 + 1] = b; points[i * 4 + 2] = c; points[i * 4 + 3] = d;
        new[] { 0, 1, 2, 0, 2, 3 }.Select(k => i * 4 + k).ToArray().CopyTo(triangles, i * 6);
    }

    static Mesh Build(Vector3[] points, int[] triangles)
    {
        var mesh = new Mesh { vertices = points, triangles = triangles };
        mesh.RecalculateNormals();
        return mesh;
    }
}
