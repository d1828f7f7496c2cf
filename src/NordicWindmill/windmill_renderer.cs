/*
 * Swaps a windmill's native look for a taller rebuilt copy and can put the original back exactly.
 * Initialize records the enabled state of every native renderer, LOD group and boom collider,
 * measures the tower and rotor, and then calls Rebuild. Rebuild first calls Restore, then clones
 * the native meshes under a new root: an extended tower, a head lifted by the tower extension and
 * a sail mesh with the configured blade count. Every mesh, material and texture created here goes
 * into the lists that Restore destroys. Each native transform that is moved is recorded so that
 * Restore can put it back. FollowNative copies the native boom and rotor motion onto the clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NordicWindmill;

public sealed class NordicVisual : MonoBehaviour
{
    /// <summary>
    /// Holds instances that finished Initialize; OnDestroy removes them.
    /// </summary>
    internal static readonly HashSet<NordicVisual> Live = new();
    /// <summary>
    /// Assets owned by this component, destroyed and cleared on every Restore.
    /// </summary>
    private readonly List<Mesh> meshes = new();
    private readonly List<Material> materials = new();
    private readonly List<Texture2D> textures = new();
    /// <summary>
    /// Saved poses of native transforms moved under the cloned head; Restore replays them in
    /// reverse order.
    /// </summary>
    private readonly List<TransformState> moved = new();

    /// <summary>
    /// A snapshot of a transform's parent and local pose, taken before it is reparented.
    /// </summary>
    private sealed class TransformState
    {
        internal Transform Target, Parent;
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;

        internal TransformState(Transform target)
        {
            Target = target; Parent = target.parent; Position = target.localPosition;
            Scale = target.localScale; Rotation = target.localRotation;
        }
        internal void Restore()
        {
            // Unity's overloaded boolean test skips targets that were destroyed in the meantime.
            if (!(Target)) return;
            // Reattaching with worldPositionStays false lets the saved local values below apply
            // unchanged.
            Target.SetParent(Parent, false);
            Target.localPosition = Position; Target.localRotation = Rotation; Target.localScale = Scale;
        }
    }

    private Windmill mill;
    private Transform boom, rotor;
    private MeshRenderer[] originals;
    private bool[] rendererStates;
    private LODGroup[] lods;
    private bool[] lodStates;
    private Collider[] rotatingColliders;
    private bool[] colliderStates;
    /// <summary>
    /// ground and rotorHeight are heights in this object's local space; nativeRadius is in this
    /// object's scale, while rotorRadius stays in the rotor's own space.
    /// </summary>
    private float ground, nativeRadius, nativeHeight, baseRadius, nativePlane, rotorHeight, headLift, rotorRadius;
    private GameObject visualRoot;
    private Transform head, sails, nativeBase, nativeStone, stoneProxy;
    private bool initialized;

    /// <summary>
    /// Any failure undoes partial work, reports the exception and disables the component, which
    /// leaves the native visuals in place.
    /// </summary>
    internal void Initialize(Windmill source)
    {
        try
        {
            mill = source; boom = mill.m_bom; rotor = mill.m_propeller;
            if (!boom || !rotor) throw new InvalidOperationException("Missing native windmill pivots.");
            // The enabled states are captured here, once, so that Restore can return each
            // renderer, LOD group and collider to its state from before any Rebuild.
            originals = GetComponentsInChildren<MeshRenderer>(true);
            rendererStates = originals.Select(r => r.enabled).ToArray();
            lods = GetComponentsInChildren<LODGroup>(true);
            lodStates = lods.Select(l => l.enabled).ToArray();
            // Only colliders under the boom are switched off while the clone is shown.
            rotatingColliders = boom.GetComponentsInChildren<Collider>(true);
            colliderStates = rotatingColliders.Select(c => c.enabled).ToArray();
            // Both capitalisations of the path are tried before the windmill is rejected.
            Transform nativeHigh = transform.Find("New/high") ?? transform.Find("new/high");
            if (!nativeHigh) throw new InvalidOperationException("Unsupported windmill: healthy New/high mesh not found. Original retained.");
            nativeBase = nativeHigh;
            nativeStone = mill.m_grindstone ? mill.m_grindstone.Find("high") : null;
            // Tower bounds in this object's local space; their lowest y becomes ground.
            Bounds b = BoundsOf(nativeHigh.GetComponentsInChildren<MeshFilter>(true), transform);
            ground = b.min.y;
            rotorHeight = transform.InverseTransformPoint(rotor.position).y;
            // Uses 46% of the smaller footprint side, e.g. a 4 x 5 footprint gives 4 * .46 = 1.84.
            baseRadius = Mathf.Min(b.size.x, b.size.z) * .46f;
            MeshFilter rf = rotor.Find("high")?.GetComponent<MeshFilter>();
            if (!rf || !rf.sharedMesh) throw new InvalidOperationException("Native rotor high mesh not found.");
            Bounds rb = BoundsOf(new[] { rf }, rotor);
            // The rotor mesh centre's z, in rotor space, is taken as the blade plane.
            nativePlane = rb.center.z;
            nativeRadius = rotorRadius = MeasureRadius(rf, rotor, rb.center);
            // Rotor-space radius is converted to this object's space by the larger of the rotor's
            // x and y scale factors. For example, a rotor scaled 2 relative to the mill turns
            // radius 3 into 6.
            float s = Mathf.Max(transform.InverseTransformVector(rotor.TransformVector(Vector3.right)).magnitude,
                transform.InverseTransformVector(rotor.TransformVector(Vector3.up)).magnitude);
            nativeRadius *= s;
            // Height reaches whichever is higher: the tower top or the tip of a blade pointing
            // straight up.
            nativeHeight = Mathf.Max(b.max.y, rotorHeight + nativeRadius) - ground;
            // Rejects meshes too small to rebuild sensibly before any native state is changed.
            if (nativeRadius < .5f || nativeHeight < 2f || baseRadius < .5f) throw new InvalidOperationException("Invalid native dimensions.");
            // The flag is set before Rebuild because Rebuild returns at once without it.
            initialized = true; Live.Add(this); Rebuild();
        }
        catch (Exception ex) { Restore(); Plugin.Report(ex); enabled = false; }
    }

    /// <summary>
    /// Transforms all eight corners of each mesh's bounds into frame space, so a rotated child
    /// still yields tight axis-aligned bounds in that frame.
    /// </summary>
    private static Bounds BoundsOf(IEnumerable<MeshFilter> filters, Transform frame)
    {
        Bounds result = default; bool any = false;
        foreach (MeshFilter f in filters)
        {
            if (!f.sharedMesh) continue;
            Bounds b = f.sharedMesh.bounds;
            // Bits 0, 1 and 2 of i pick min or max for x, y and z; e.g. i = 5 (binary 101) gives
            // max.x, min.y, max.z.
            for (int i=0;i<8;i++)
            {
                Vector3 p = new((i&1)==0?b.min.x:b.max.x,(i&2)==0?b.min.y:b.max.y,(i&4)==0?b.min.z:b.max.z);
                p = frame.InverseTransformPoint(f.transform.TransformPoint(p));
                if (!any){result=new Bounds(p,Vector3.zero);any=true;}else result.Encapsulate(p);
            }
        }
        // Throws when every filter lacks a shared mesh, so callers never get a default zero-size
        // Bounds.
        if (!any) throw new InvalidOperationException("No imported mesh bounds.");
        return result;
    }

    /// <summary>
    /// Measures the largest vertex distance from centre in frame's XY plane, which is the sail disc
    /// radius.
    /// </summary>
    private static float MeasureRadius(MeshFilter filter, Transform frame, Vector3 centre)
    {
        Mesh mesh = filter.sharedMesh;
        // Vertices of a non-readable mesh cannot be read, so the larger XY half-extent of its
        // bounds stands in.
        if (!mesh.isReadable) { Bounds b = BoundsOf(new[] { filter }, frame); return Mathf.Max(b.extents.x, b.extents.y); }
        float result = 0;
        foreach (Vector3 v in mesh.vertices)
        {
            Vector3 p = frame.InverseTransformPoint(filter.transform.TransformPoint(v)) - centre;
            result = Mathf.Max(result, new Vector2(p.x,p.y).magnitude);
        }
        return result;
    }

    /// <summary>
    /// Safe to call repeatedly: each call first tears down the previous clone and restores native
    /// state.
    /// </summary>
    internal void Rebuild()
    {
        if (!initialized) return;
        Restore();
        // When the feature is switched off, the call ends here with the native windmill fully
        // restored.
        if (!Plugin.Enabled.Value) return;
        try
        {
            Layout layout = Layout.Create(ground, nativeHeight, nativeRadius, baseRadius, nativePlane, Plugin.Height.Value, Plugin.Blades.Value, 1f, rotorHeight);
            visualRoot = new GameObject("NordicWindmill_Visuals"); visualRoot.transform.SetParent(transform, false);
            // headLift stores the lift so FollowNative can reapply it every time it runs.
            float towerLift = layout.TowerLift; headLift = towerLift;
            Transform tower = CloneNativeDisplay(nativeBase, visualRoot.transform, "OriginalExtendedTower");
            tower.localPosition = Vector3.zero; tower.localRotation = Quaternion.identity; tower.localScale = Vector3.one;
            // The extended tower mesh is created here and tracked in meshes, so Restore destroys
            // it; the native mesh is left untouched.
            Mesh extendedTower = NativeTowerMesh.Create(nativeBase.GetComponent<MeshFilter>(), transform, towerLift);
            meshes.Add(extendedTower); tower.GetComponent<MeshFilter>().sharedMesh = extendedTower;
            if (nativeStone) stoneProxy = CloneNativeDisplay(nativeStone, visualRoot.transform, "VisibleNativeMillstones");
            head = new GameObject("NativeYawingHead").transform; head.SetParent(visualRoot.transform, false);
            // The head is lifted along this object's up axis in world units, so a tilted or scaled
            // windmill still lifts along its own vertical.
            head.position = boom.position + transform.TransformVector(Vector3.up*towerLift); head.rotation = boom.rotation;
            Transform headSource = boom.Find("high");
            if (!headSource) throw new InvalidOperationException("Native head and wind vane mesh missing.");
            CloneLocalDisplay(headSource, head, "UnmodifiedNativeHeadAndVane");
            // Sails use the rotor's local pose under the head, mirroring how the native rotor sits
            // under the boom.
            sails = new GameObject("NativeSpinningSails").transform; sails.SetParent(head, false);
            sails.localPosition = rotor.localPosition;
            sails.localRotation = rotor.localRotation;
            sails.localScale = rotor.localScale;
            Transform sourceSails = rotor.Find("high");
            Transform sailDisplay = CloneLocalDisplay(sourceSails, sails, "BlenderAuthoredSails");
            Mesh authoredRotor = AuthoredRotorMesh.Create(sourceSails.GetComponent<MeshFilter>(), rotor, rotorRadius, Plugin.Blades.Value, nativePlane);
            meshes.Add(authoredRotor); sailDisplay.GetComponent<MeshFilter>().sharedMesh = authoredRotor;
            // Native parts are hidden only after every clone succeeded; an exception before this
            // point leaves them visible.
            foreach (LODGroup lod in lods) if (lod) lod.enabled = false;
            foreach (MeshRenderer r in originals) if (r) r.enabled = false;
            foreach (Collider c in rotatingColliders) if (c) c.enabled = false;
            // The area-of-effect object, the blade collider and boom-attached audio loops are
            // moved with the lifted head so they stay aligned with the visible sails.
            if (mill.m_propellerAOE) MoveNative(mill.m_propellerAOE.transform, layout);
            Transform bladeCollider = boom.Find("bladecollider");
            if (bladeCollider) MoveNative(bladeCollider, layout);
            foreach (AudioSource loop in mill.m_sfxLoops) if (loop && loop.transform.IsChildOf(boom)) MoveNative(loop.transform, layout);
            // The box starts at NativeTowerMesh.Rail and spans the lift; e.g. a lift of 3 centres
            // it at Rail + 1.5 with height 3. A lift of zero or less still yields a 0.1-high box.
            if (Plugin.ExtensionCollision.Value) { GameObject collider = new("UpperTowerCollision"); collider.layer = CollisionLayer(); collider.transform.SetParent(visualRoot.transform,false); float collisionHeight=Mathf.Max(.1f,towerLift); collider.transform.localPosition=Vector3.up*(NativeTowerMesh.Rail+collisionHeight*.5f); BoxCollider box=collider.AddComponent<BoxCollider>(); box.size=new Vector3(1.95f,collisionHeight,1.95f); }
            // Syncs the clone once right away, so the first frame shows the current boom and rotor
            // pose.
            FollowNative();
            Plugin.LogDesign($"Nordic Windmill 0.1.0: nativeHeight={nativeHeight}, radius={nativeRadius}, nativeBladePlane={nativePlane}, newCentre={layout.Centre}, newBladePlane={layout.RotorPlane}");
        }
        catch (Exception ex) { Restore(); Plugin.Report(ex); }
    }

    /// <summary>
    /// Takes the layer of the first collider outside the boom, falling back to this object's layer.
    /// </summary>
    private int CollisionLayer()
    {
        Collider c = GetComponentsInChildren<Collider>(true).FirstOrDefault(x=>!x.transform.IsChildOf(boom));
        return c ? c.gameObject.layer : gameObject.layer;
    }

    private void MoveNative(Transform target, Layout layout)
    {
        moved.Add(new TransformState(target));
        // worldPositionStays true keeps the current world pose, and the next line then lifts it by
        // the tower extension.
        target.SetParent(head, true);
        target.position += transform.TransformVector(Vector3.up * layout.TowerLift);
        foreach (Collider c in target.GetComponentsInChildren<Collider>(true))
        {
            // Colliders that Rebuild just switched off get their recorded original state back,
            // because these moved ones must keep working.
            int i = Array.IndexOf(rotatingColliders, c); if (i >= 0) c.enabled = colliderStates[i];
        }
    }

    /// <summary>
    /// Returns without effect once Restore has cleared the clone references.
    /// </summary>
    internal void FollowNative()
    {
        if (!head || !sails || !boom || !rotor) return;
        head.position = boom.position + transform.TransformVector(Vector3.up * headLift);
        head.rotation = boom.rotation;
        sails.localRotation = rotor.localRotation;
        if (stoneProxy && nativeStone) CopyPose(nativeStone, stoneProxy);
    }

    /// <summary>
    /// Returns null when the source lacks a filter or renderer; CloneLocalDisplay turns that into
    /// an exception.
    /// </summary>
    private Transform CloneNativeDisplay(Transform source, Transform parent, string name)
    {
        MeshFilter filter = source.GetComponent<MeshFilter>(); MeshRenderer renderer = source.GetComponent<MeshRenderer>();
        if (!filter || !renderer) return null;
        GameObject clone = new(name); clone.transform.SetParent(parent,false);
        clone.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
        // The native mesh and materials are shared, not copied, so Restore destroys nothing
        // belonging to the native object.
        MeshRenderer display=clone.AddComponent<MeshRenderer>(); display.sharedMaterials=renderer.sharedMaterials; display.shadowCastingMode=ShadowCastingMode.On;
        CopyPose(source,clone.transform); return clone.transform;
    }
    /// <summary>
    /// Copies the source's local pose onto the clone, which places it correctly under a parent that
    /// mirrors the source's parent.
    /// </summary>
    private Transform CloneLocalDisplay(Transform source, Transform parent, string name) { if(!source) throw new InvalidOperationException("Native display mesh missing: "+name); Transform r=CloneNativeDisplay(source,parent,name); if(!r)throw new InvalidOperationException("Native renderer missing: "+name);r.localPosition=source.localPosition;r.localRotation=source.localRotation;r.localScale=source.localScale;return r; }
    private static void CopyPose(Transform source, Transform target)
    {
        target.position=source.position;target.rotation=source.rotation;
        // Local scale is the source's world scale divided by the new parent's; e.g. a source scale
        // of 1 under a parent scaled 2 gives 0.5.
        Vector3 ps=target.parent.lossyScale,ss=source.lossyScale;target.localScale=new Vector3(ss.x/ps.x,ss.y/ps.y,ss.z/ps.z);
    }

    private Material[] CreateMaterials()
    {
        Material source = originals.SelectMany(r => r.sharedMaterials).FirstOrDefault(Usable);
        if (!source) throw new InvalidOperationException("No safe Custom/Piece material; refusing snow/transparent shader fallback.");
        Material wood = FindMaterial(new[] { "wood_pole", "wood_wall_half", "wood_wall" }, source);
        return Enumerable.Repeat(Tint(wood, new Color(.9f,.82f,.7f), "Wood"), Enum.GetNames(typeof(Finish)).Length).ToArray();
    }

    private static bool Usable(Material m)
    {
        if (!m || !m.shader) return false;
        bool hasTexture=m.HasProperty("_MainTex")&&m.GetTexture("_MainTex");
        return MaterialRules.Usable(m.shader.name,m.name,hasTexture);
    }

    private static Material FindMaterial(string[] names, Material fallback)
    {
        if (!ZNetScene.instance) return fallback;
        foreach (string name in names)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name); if (!prefab) continue;
            var m = prefab.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).FirstOrDefault(Usable);
            if (m) return m;
        }
        return fallback;
    }

    private Material Tint(Material source, Color tint, string name)
    {
        Material m = new(source) { name = "NordicWindmill_" + name };
        if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .05f);
        Texture2D overlay=OpaqueTexture.Create(name); textures.Add(overlay);
        m.SetTexture("_MainTex", overlay);
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", Texture2D.normalTexture);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff",0f);
        m.DisableKeyword("_ALPHATEST_ON");m.DisableKeyword("_ALPHABLEND_ON");m.renderQueue=(int)RenderQueue.Geometry; materials.Add(m); return m;
    }
    private Material Canvas(Material source) { Material m=Tint(source,new Color(.79f,.74f,.6f),"Canvas"); if(m.HasProperty("_BumpMap"))m.SetTexture("_BumpMap",Texture2D.normalTexture);return m;}

    private void Render(Model model, Transform parent, Material[] finishes)
    {
        foreach (var entry in model.Surfaces)
        {
            Surface surface = entry.Value; Mesh mesh = new(); mesh.name = "NordicWindmill_" + entry.Key;
            if (surface.Vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = surface.Vertices.Select(p => new Vector3(p.X,p.Y,p.Z)).ToArray();
            mesh.triangles = surface.Triangles.ToArray();
            Vector2[] uv = new Vector2[surface.Vertices.Count];
            for (int i=0;i<uv.Length;i++) uv[i]=new Vector2(surface.UV[i*2],surface.UV[i*2+1]);
            mesh.uv = uv; mesh.colors = Enumerable.Repeat(Color.white,uv.Length).ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            meshes.Add(mesh);
            GameObject part = new(entry.Key.ToString()); part.layer = gameObject.layer; part.transform.SetParent(parent,false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>(); renderer.sharedMaterial = finishes[(int)entry.Key];
            renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
        }
    }

    /// <summary>
    /// Reverse order means the earliest saved pose wins when one transform was recorded more than
    /// once.
    /// </summary>
    private void Restore()
    {
        for (int i = moved.Count-1;i>=0;i--) moved[i].Restore(); moved.Clear();
        if (rotatingColliders != null) for (int i=0;i<rotatingColliders.Length;i++) if (rotatingColliders[i]) rotatingColliders[i].enabled = colliderStates[i];
        // Deactivating before Destroy hides the clone in the current frame, since Destroy only
        // takes effect at the end of it.
        if (visualRoot) { visualRoot.SetActive(false); Destroy(visualRoot); visualRoot = null; }
        head = null; sails = null;
        foreach (Mesh m in meshes) if (m) Destroy(m);
        meshes.Clear();
        foreach (Material m in materials) if (m) Destroy(m);
        materials.Clear();
        foreach (Texture2D t in textures) if (t) Destroy(t);
        textures.Clear();
        stoneProxy = null;
        // Renderers and LOD groups get their states from Initialize back, not simply enabled.
        if (originals != null) for (int i=0;i<originals.Length;i++) if (originals[i]) originals[i].enabled = rendererStates[i];
        if (lods != null) for (int i=0;i<lods.Length;i++) if (lods[i]) lods[i].enabled = lodStates[i];
    }

    /// <summary>
    /// Removes this instance from Live and puts the native windmill back when the component goes
    /// away.
    /// </summary>
    private void OnDestroy() { Live.Remove(this); Restore(); }
}

public static class OpaqueTexture
{
    /// <summary>
    /// Builds a 128 x 128 opaque procedural texture whose pattern depends on name; any name not
    /// listed below gets the brown base colour.
    /// </summary>
    public static Texture2D Create(string name)
    {
        Color[] pixels=new Color[128*128];
        Color b=name=="Stone"?new Color(.48f,.50f,.49f):name=="Roof"?new Color(.24f,.28f,.25f):name=="DarkWood"?new Color(.25f,.16f,.10f):name=="Canvas"?new Color(.77f,.71f,.56f):name=="Iron"?new Color(.33f,.35f,.36f):new Color(.48f,.31f,.17f);
        for(int y=0;y<128;y++)for(int x=0;x<128;x++)
        {
            // Two sine terms add a grain of at most about ±0.06 to the brightness factor.
            double wave=Math.Sin((x+Math.Sin(y*.08)*2)*.55)*.04+Math.Sin(y*.18+x*.11)*.02;
            // An integer hash of the pixel coordinates, masked to 0..255, adds up to ±0.04 of
            // per-pixel noise.
            int n=(x*73856093^y*19349663)&255;
            float f=1f+(float)wave+((n/255f)-.5f)*.08f;
            // Stone draws dark joints: 2-pixel rows every 32 rows and 2-pixel gaps every 48
            // columns, shifted by 24 on alternate courses.
            if(name=="Stone")f=(y%32<2||((x+(y/32%2)*24)%48<2))?.65f:f;
            if(name=="Roof"&&y%24<2)f=.6f;
            // Canvas replaces the grain with a fine weave: darker every fourth row and column,
            // slightly brighter elsewhere.
            if(name=="Canvas")f=1f+((x%4==0||y%4==0)?-.04f:.01f);
            // Alpha is forced to 1 after scaling, so every pixel is fully opaque.
            Color c=b*f;c.a=1;pixels[y*128+x]=c;
        }
        Texture2D t=new(128,128,TextureFormat.RGBA32,true){name="Opaque_"+name,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Bilinear};
        // Apply(true, false) builds the mip chain and keeps the texture readable on the CPU.
        t.SetPixels(pixels);t.Apply(true,false);return t;
    }
}
