/*
 * Rebuilds a tower mesh in the local space of a root transform with a straight section of height
 * lift inserted at a fixed cut height. Every triangle is clipped at that height: the part below
 * stays put and the part above is raised by lift. Where a wall triangle crosses the cut, a column
 * of quads fills the gap, textured by repeating a band of that triangle's connected piece below
 * the cut. Vertices are first grouped into connected pieces through shared triangle indices, so
 * each piece's height and UV ranges can bound that texture. An unreadable mesh, or fewer than four
 * wall crossings, throws instead of returning a mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NordicWindmill;

internal static class NativeTowerMesh
{
  /// <summary>
  /// Cut height in root-local space, used both for clipping and for finding the wall edge that the
  /// inserted section grows from.
  /// </summary>
  internal const float Rail = 3.76f;

  /// <summary>
  /// Clips a polygon against the horizontal plane at y, keeping the side below or above it (points
  /// on the plane count as inside). An intersection vertex is inserted on each edge that changes
  /// side; the divisor is nonzero there because the two endpoint heights lie on opposite sides.
  /// </summary>
  private static List<Vertex> Clip(List<Vertex> input, float y, bool below)
  {
    var output = new List<Vertex>();
    for (var i = 0; i < input.Count; i++)
    {
      var a = input[i];
      var b = input[(i + 1) % input.Count];
      var ai = below ? a.P.y <= y : a.P.y >= y;
      var bi = below ? b.P.y <= y : b.P.y >= y;
      if (ai) output.Add(a);
      if (ai != bi) output.Add(Vertex.Mix(a, b, (y - a.P.y) / (b.P.y - a.P.y)));
    }
    return output;
  }

  internal static Mesh Create(MeshFilter source, Transform root, float lift)
  {
    var mesh = source.sharedMesh;
    if (mesh == null || !mesh.isReadable) throw new InvalidOperationException("Native windmill mesh is not readable. Original retained.");
    var vertices = mesh.vertices; var sourceNormals = mesh.normals; var uv = mesh.uv; var uv2 = mesh.uv2; var colors = mesh.colors;
    var m = root.worldToLocalMatrix * source.transform.localToWorldMatrix;
    // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform scale.
    var normalMatrix = m.inverse.transpose;
    // With no lift, the mesh is only copied and moved into root space; normals are transformed
    // only when there is one per vertex.
    if (lift <= 0.00001f)
    {
      var exact = Object.Instantiate(mesh);
      exact.name = "OriginalTowerAtVanillaHeight";
      var exactVertices = exact.vertices; var exactNormals = exact.normals;
      for (var i = 0; i < exactVertices.Length; i++)
      {
        exactVertices[i] = m.MultiplyPoint3x4(exactVertices[i]);
        if (exactNormals.Length == exactVertices.Length) exactNormals[i] = normalMatrix.MultiplyVector(exactNormals[i]).normalized;
      }
      exact.vertices = exactVertices; if (exactNormals.Length == exactVertices.Length) exact.normals = exactNormals;
      exact.RecalculateTangents(); exact.RecalculateBounds();
      return exact;
    }
    var chart = new int[vertices.Length];
    for (var i = 0; i < chart.Length; i++) chart[i] = i;
    // Union-find with path compression: find returns a vertex's root and rewrites chart entries to
    // point straight at it.
    Func<int,int> find = null;
    find = k => chart[k] == k ? k : chart[k] = find(chart[k]);
    for (var sm = 0; sm < mesh.subMeshCount; sm++)
    {
      var triangles = mesh.GetTriangles(sm);
      for (var i = 0; i < triangles.Length; i += 3)
      {
        // Joins the second and third corners' sets to the first corner's, so all vertices
        // reachable through triangles share one root.
        chart[find(triangles[i + 1])] = find(triangles[i]);
        chart[find(triangles[i + 2])] = find(triangles[i]);
      }
    }
    // Per-root height range in root space and UV bounding box, later used to size and clamp the
    // inserted wall texture.
    var minY = new float[vertices.Length]; var maxY = new float[vertices.Length];
    var minUV = new Vector2[vertices.Length]; var maxUV = new Vector2[vertices.Length];
    for (var i = 0; i < vertices.Length; i++) { minY[i] = float.MaxValue; maxY[i] = float.MinValue; minUV[i] = new Vector2(float.MaxValue,float.MaxValue); maxUV[i] = new Vector2(float.MinValue,float.MinValue); }
    for (var i = 0; i < vertices.Length; i++)
    {
      var c = find(i); var y = m.MultiplyPoint3x4(vertices[i]).y;
      minY[c] = Math.Min(minY[c], y); maxY[c] = Math.Max(maxY[c], y);
      var p = uv.Length == vertices.Length ? uv[i] : Vector2.zero;
      minUV[c] = new Vector2(Math.Min(minUV[c].x,p.x), Math.Min(minUV[c].y,p.y)); maxUV[c] = new Vector2(Math.Max(maxUV[c].x,p.x), Math.Max(maxUV[c].y,p.y));
    }
    var positions = new List<Vector3>(); var normals = new List<Vector3>(); var tex = new List<Vector2>(); var tex2 = new List<Vector2>(); var col = new List<Color>();
    var subTriangles = new List<int[]>(); var wallCuts = 0;
    for (var sm = 0; sm < mesh.subMeshCount; sm++)
    {
      var triangles = new List<int>();
      var old = mesh.GetTriangles(sm);
      // Appends a polygon, shifted up by dy, as fresh vertices and fan-triangulates it; triangles
      // with near-zero area are dropped while their vertices remain.
      Action<List<Vertex>,float> emit = (polygon,dy) =>
      {
        if (polygon.Count < 3) return;
        var start = positions.Count;
        foreach (var p in polygon) { positions.Add(p.P + Vector3.up * dy); normals.Add(p.N); tex.Add(p.UV); tex2.Add(p.UV2); col.Add(p.C); }
        for (var i = 1; i < polygon.Count - 1; i++)
          if (Vector3.Cross(positions[start+i]-positions[start],positions[start+i+1]-positions[start]).sqrMagnitude > 1e-12f)
            triangles.AddRange(new[] { start, start+i, start+i+1 });
      };
      for (var t = 0; t < old.Length; t += 3)
      {
        var input = new List<Vertex>();
        for (var i = 0; i < 3; i++)
        {
          var vi = old[t+i];
          input.Add(new Vertex { P = m.MultiplyPoint3x4(vertices[vi]), N = sourceNormals.Length == vertices.Length ? normalMatrix.MultiplyVector(sourceNormals[vi]).normalized : Vector3.up, UV = uv.Length == vertices.Length ? uv[vi] : Vector2.zero, UV2 = uv2.Length == vertices.Length ? uv2[vi] : Vector2.zero, C = colors.Length == vertices.Length ? colors[vi] : Color.white });
        }
        emit(Clip(input, Rail, true), 0f);
        // Triangles entirely at or below the cut need no raised copy and no wall.
        if (input.TrueForAll(v => v.P.y <= Rail)) continue;
        var above = Clip(input, Rail, false);
        emit(above, lift);
        // The part of the above-cut piece that lies below 3.94 is also emitted again at its
        // original height.
        emit(Clip(above, 3.94f, true), 0f);
        var cap = new List<Vertex>();
        for (var i = 0; i < 3; i++)
        {
          var a = input[i]; var b = input[(i+1)%3];
          // Only edges that strictly cross the cut contribute, so a triangle touching it at a
          // vertex yields no wall. For example, a.y = 3 and b.y = 4 give t = 0.76.
          if ((a.P.y < Rail && b.P.y > Rail) || (a.P.y > Rail && b.P.y < Rail)) cap.Add(Vertex.Mix(a,b,(Rail-a.P.y)/(b.P.y-a.P.y)));
        }
        if (cap.Count != 2) continue;
        var normal = Vector3.Cross(input[1].P-input[0].P,input[2].P-input[0].P).normalized;
        // Skips faces whose normal is nearly vertical, such as floors and roofs.
        if (new Vector2(normal.x,normal.z).sqrMagnitude < .01f) continue;
        var first = cap[0]; var second = cap[1];
        // Orders the two cut points so that the quad's winding faces the same way as the source
        // triangle.
        if (Vector3.Dot(Vector3.Cross(second.P-first.P,Vector3.up),normal) < 0f) { var swap = first; first = second; second = swap; }
        var sideNormal = new Vector3(normal.x,0,normal.z).normalized;
        first.N = second.N = sideNormal;
        var e1=input[1].P-input[0].P; var e2=input[2].P-input[0].P;
        // flat is the in-plane direction that rises one unit in y; solving flat = beta·e1 +
        // gamma·e2 through the Gram matrix gives tu, the UV change per unit of height along this
        // face.
        var flat=(Vector3.up-normal*normal.y)/(Vector3.up-normal*normal.y).y;
        var d11=Vector3.Dot(e1,e1); var d12=Vector3.Dot(e1,e2); var d22=Vector3.Dot(e2,e2); var den=d11*d22-d12*d12;
        if (Math.Abs(den)<1e-12f) continue;
        var beta=(Vector3.Dot(flat,e1)*d22-Vector3.Dot(flat,e2)*d12)/den;
        var gamma=(Vector3.Dot(flat,e2)*d11-Vector3.Dot(flat,e1)*d12)/den;
        var tu=(input[1].UV-input[0].UV)*beta+(input[2].UV-input[0].UV)*gamma;
        var component=find(old[t]);
        // The repeated texture band runs from max(minY, 2.15) up to the cut. If that is under
        // 0.01, it starts at the piece's lowest point instead, and its height is never below 0.01.
        var spanBottom=Math.Max(minY[component], 2.15f);
        var spanTop=Math.Min(maxY[component],Rail);
        if (spanTop-spanBottom<.01f) spanBottom=minY[component];
        var side=Math.Max(.01f,spanTop-spanBottom);
        Func<Vector2,Vector2> clampUv=p=>new Vector2(Math.Max(minUV[component].x,Math.Min(maxUV[component].x,p.x)),Math.Max(minUV[component].y,Math.Min(maxUV[component].y,p.y)));
        // Stacks quads of height side up to lift. For example, a band from 2.15 to 3.76 gives side
        // = 1.61, so a lift of 1 needs a single quad whose UVs span tu·(−1.61) to tu·(−0.61) from
        // the cut-edge UVs.
        for (var y=0f;y<lift-.000001f;y+=side)
        {
          var hi=Math.Min(side,lift-y);
          var a=first; var b=second; var c=first; var d=second;
          a.P+=Vector3.up*y; b.P+=Vector3.up*y; c.P+=Vector3.up*(y+hi); d.P+=Vector3.up*(y+hi);
          a.UV=clampUv(first.UV+tu*(spanBottom-Rail)); b.UV=clampUv(second.UV+tu*(spanBottom-Rail));
          c.UV=clampUv(first.UV+tu*(spanBottom+hi-Rail)); d.UV=clampUv(second.UV+tu*(spanBottom+hi-Rail));
          emit(new List<Vertex>{a,b,d,c},0f);
        }
        wallCuts++;
      }
      subTriangles.Add(triangles.ToArray());
    }
    // Four or more wall crossings are required; otherwise the cut is treated as missing the tower
    // wall.
    if (wallCuts < 4) throw new InvalidOperationException("Native tower cross-section not found. Original retained.");
    // 32-bit indices are needed because every clipped polygon gets its own vertices, which can
    // exceed the 16-bit limit.
    var output = new Mesh(); output.name = "OriginalTowerWithStraightInsertedSection"; output.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    output.SetVertices(positions); output.SetNormals(normals); output.SetUVs(0,tex); output.SetUVs(1,tex2); output.SetColors(col); output.subMeshCount = subTriangles.Count;
    for (var sm=0;sm<subTriangles.Count;sm++) output.SetTriangles(subTriangles[sm],sm);
    output.RecalculateTangents(); output.RecalculateBounds(); return output;
  }

  /// <summary>
  /// One vertex carrying every attribute copied from the source mesh; Mix interpolates all of them
  /// linearly and renormalizes the normal.
  /// </summary>
  private struct Vertex
  {
    internal Vector3 P, N; internal Vector2 UV, UV2; internal Color C;
    internal static Vertex Mix(Vertex a, Vertex b, float t) => new Vertex { P=Vector3.Lerp(a.P,b.P,t), N=Vector3.Lerp(a.N,b.N,t).normalized, UV=Vector2.Lerp(a.UV,b.UV,t), UV2=Vector2.Lerp(a.UV2,b.UV2,t), C=Color.Lerp(a.C,b.C,t) };
  }
}
