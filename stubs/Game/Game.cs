// Stand-in for the game's classes that the plug-in patches and reads (the windmill, the smelter that
// processes its items, the network view and its synced data, the prefab scene), written from the
// plug-in's calls; not the game. Only this one peer exists, and it owns every object.
using System.Collections.Generic;
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public Transform m_bom, m_propeller, m_grindstone;
    public GameObject m_propellerAOE;
    public AudioSource[] m_sfxLoops = new AudioSource[0];
    void Start() { }
    // The wind turns the rotor a fixed step about its local z each frame.
    void Update() => m_propeller.localRotation *= Quaternion.Euler(0f, 0f, 6f);
}

public class Smelter : MonoBehaviour
{
    public float m_secPerProduct = 10f;
    public int m_produced;
    // One second of the game's processing tick.
    void UpdateSmelter()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) + 1f;
        for (; timer >= m_secPerProduct; timer -= m_secPerProduct) m_produced++;
        zdo.Set(ZDOVars.s_bakeTimer, timer);
    }
}

public class ZNetView : MonoBehaviour
{
    readonly ZDO zdo = new();
    public bool IsValid() => zdo != null;
    public bool IsOwner() => true;
    public ZDO GetZDO() => zdo;
}

public class ZDO
{
    readonly Dictionary<int, float> floats = new();
    public float GetFloat(int key, float defaultValue) => floats.TryGetValue(key, out float value) ? value : defaultValue;
    public float GetFloat(string name, float defaultValue) => GetFloat(Hash(name), defaultValue);
    public void Set(int key, float value) => floats[key] = value;
    public void Set(string name, float value) => Set(Hash(name), value);
    // A stable 32-bit FNV-1a hash, the same in every run, maps a name to its key.
    internal static int Hash(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_bakeTimer = ZDO.Hash("bakeTimer");
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}
