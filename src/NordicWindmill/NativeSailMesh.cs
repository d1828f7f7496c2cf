/*
 * Bends a readable sail mesh into a three-segment shape. Create moves vertices into the rotor's
 * frame and clips every source triangle once per blade to that blade's wedge. It then slices each
 * piece into bands along the blade, maps the band vertices through NativeSailShape.Position and
 * converts them back to the source's own space. A second pass rescales the outer part radially
 * from the farthest vertex, and then normals, tangents and bounds are recomputed. Clip and Sector
 * interpolate every attribute through Vertex.Mix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace NordicWindmill
{
    internal static class NativeSailMesh
    {
        private sealed class Vertex
        {
            internal Vector3 P;
            internal Vector3 N;
            internal Color C;
            internal Vector4[] UV;
            internal static Vertex Mix(Vertex a,Vertex b,float t)
            {
                // The lerped normal is renormalized because a blend of two unit vectors can be
                // shorter than one.
                var r=new Vertex{P=Vector3.Lerp(a.P,b.P,t),N=Vector3.Lerp(a.N,b.N,t).normalized,
                    C=Color.Lerp(a.C,b.C,t),UV=new Vector4[8]};
                for(int i=0;i<8;i++)r.UV[i]=Vector4.Lerp(a.UV[i],b.UV[i],t);
                return r;
            }
        }
        private const float EndTangent=0.36397022f;
        private static float Y(Vertex v,int blade){return NativeSailShape.Local(new Point(v.P.x,v.P.y,v.P.z),blade).Y;}
        /// <summary>
        /// Keeps the part of a convex polygon at or below the line Y=height in blade space when
        /// below is true, or at or above it otherwise. Example: ah=0.2, bh=0.6 and height=0.3
        /// insert a vertex a quarter of the way from a to b.
        /// </summary>
        private static List<Vertex> Clip(List<Vertex> input,int blade,float height,bool below)
        {
            var result=new List<Vertex>();
            for(int i=0;i<input.Count;i++)
            {
                var a=input[i];var b=input[(i+1)%input.Count];
                float ah=Y(a,blade),bh=Y(b,blade);bool ai=below?ah<=height:ah>=height;bool bi=below?bh<=height:bh>=height;
                if(ai)result.Add(a);
                if(ai!=bi)result.Add(Vertex.Mix(a,b,(height-ah)/(bh-ah)));
            }
            return result;
        }
        /// <summary>
        /// Keeps the half-plane where f is non-negative. After rotation, blade b's high edge is the
        /// exact complement of blade b+1's low edge, so a triangle that straddles them is split
        /// with no gap or overlap.
        /// </summary>
        private static List<Vertex> Sector(List<Vertex> input,int blade,bool high)
        {
            Func<Vertex,float> f=v=>{Point p=NativeSailShape.Local(new Point(v.P.x,v.P.y,v.P.z),blade);
                return high?p.Y-EndTangent*p.X:p.X+EndTangent*p.Y;};
            var result=new List<Vertex>();
            for(int i=0;i<input.Count;i++)
            {
                var a=input[i];var b=input[(i+1)%input.Count];float av=f(a),bv=f(b);bool ai=av>=0,bi=bv>=0;
                if(ai)result.Add(a);if(ai!=bi)result.Add(Vertex.Mix(a,b,av/(av-bv)));
            }
            return result;
        }
        internal static Mesh Create(MeshFilter source,Transform rotor,float radius,SailSettings settings)
        {
            Mesh original=source.sharedMesh;if(original==null||!original.isReadable)throw new InvalidOperationException("Native sail mesh not readable. Original retained.");
            var ov=original.vertices;var on=original.normals;var oc=original.colors;var toRotor=rotor.worldToLocalMatrix*source.transform.localToWorldMatrix;
            var oldUV=new List<Vector4>[8];for(int i=0;i<8;i++){oldUV[i]=new List<Vector4>();original.GetUVs(i,oldUV[i]);}
            var sourceVertices=new Vertex[ov.Length];
            // Missing normals become up and missing colors become white. A UV channel whose length
            // differs from the vertex count stays zero.
            for(int i=0;i<ov.Length;i++){sourceVertices[i]=new Vertex{P=toRotor.MultiplyPoint3x4(ov[i]),N=on.Length==ov.Length?toRotor.inverse.transpose.MultiplyVector(on[i]).normalized:Vector3.up,C=oc.Length==ov.Length?oc[i]:Color.white,UV=new Vector4[8]};for(int u=0;u<8;u++)if(oldUV[u].Count==ov.Length)sourceVertices[i].UV[u]=oldUV[u][i];}
            var output=new List<Vector3>();var outputColors=new List<Color>();var outputUV=new List<Vector4>[8];for(int u=0;u<8;u++)outputUV[u]=new List<Vector4>();
            var submeshes=new List<int[]>();
            for(int submesh=0;submesh<original.subMeshCount;submesh++)
            {
                var indices=new List<int>();var triangles=original.GetTriangles(submesh);
                Action<List<Vertex>,int> add=(poly,blade)=>{
                    // A triangle clipped by lines stays convex, so a fan from the first vertex is
                    // valid. Near-zero-area triangles are skipped, but their vertices are still
                    // kept.
                    if(poly.Count<3)return;int start=output.Count;
                    foreach(var v in poly){var p=new Point(v.P.x,v.P.y,v.P.z);var outP=NativeSailShape.Position(p,radius,settings,blade);output.Add(toRotor.inverse.MultiplyPoint3x4(new Vector3(outP.X,outP.Y,outP.Z)));outputColors.Add(v.C);for(int u=0;u<8;u++)outputUV[u].Add(v.UV[u]);}
                    for(int i=1;i<poly.Count-1;i++)if(Vector3.Cross(output[start+i]-output[start],output[start+i+1]-output[start]).sqrMagnitude>1e-12f)indices.AddRange(new[]{start,start+i,start+i+1});
                };
                for(int t=0;t<triangles.Length;t+=3)for(int blade=0;blade<4;blade++){
                    var poly=new List<Vertex>{sourceVertices[triangles[t]],sourceVertices[triangles[t+1]],sourceVertices[triangles[t+2]]};
                    // Cuts sit on each segment boundary and every 0.2 units from root up to 95% of
                    // the radius, so vertices land where the bend changes. A radius of 1 gives
                    // about 0.2, 0.391, 0.4, 0.6, 0.646 and 0.8.
                    poly=Sector(poly,blade,false);poly=Sector(poly,blade,true);var cuts=new List<float>{NativeSailShape.Root(radius),NativeSailShape.InnerEnd(radius),NativeSailShape.MiddleEnd(radius)};
                    for(float y=NativeSailShape.Root(radius)+0.2f;y<radius*0.95f;y+=0.2f)cuts.Add(y);cuts.Sort();
                    // The band below each cut is emitted and the rest is carried up to the next
                    // cut, stopping once nothing is left.
                    foreach(float cut in cuts){add(Clip(poly,blade,cut,true),blade);poly=Clip(poly,blade,cut,false);if(poly.Count<3)break;}add(poly,blade);
                }
                submeshes.Add(indices.ToArray());
            }
            // The farthest deformed distance from the rotor axis, measured in its XY plane.
            float raw=0;foreach(var o in output){var w=toRotor.MultiplyPoint3x4(o);raw=Math.Max(raw,(float)Math.Sqrt(w.x*w.x+w.y*w.y));}
            for(int i=0;i<output.Count;i++){var rotorPoint=toRotor.MultiplyPoint3x4(output[i]);var n=NativeSailShape.NormalizeRadius(new Point(rotorPoint.x,rotorPoint.y,rotorPoint.z),radius,raw,settings.Radius);output[i]=toRotor.inverse.MultiplyPoint3x4(new Vector3(n.X,n.Y,n.Z));}
            // Uses 32-bit indices because splitting per blade and per band can pass the
            // 65535-vertex limit of 16-bit ones.
            var result=new Mesh{name="ThreeSegmentNativeSails",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
            result.SetVertices(output);result.SetColors(outputColors);for(int i=0;i<8;i++)if(oldUV[i].Count==ov.Length)result.SetUVs(i,outputUV[i]);
            result.subMeshCount=submeshes.Count;for(int i=0;i<submeshes.Count;i++)result.SetTriangles(submeshes[i],i);
            result.RecalculateNormals();result.RecalculateTangents();result.RecalculateBounds();return result;
        }
    }
}
