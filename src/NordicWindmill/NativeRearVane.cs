/*
 * Copies a readable Unity mesh into another transform's space and keeps only the triangles, or the
 * parts of them, whose local z is at or below -0.3, returning the result as a new mesh.
 */
using UnityEngine;
using System.Collections.Generic;
namespace NordicWindmill{internal static class NativeRearVane{
internal static Mesh Create(MeshFilter source,Transform frame){if(source==null||source.sharedMesh==null||!source.sharedMesh.isReadable)throw new System.InvalidOperationException("Native rear vane mesh is not readable.");Mesh mesh=source.sharedMesh;
Vector3[] points=mesh.vertices,normals=mesh.normals;Vector2[] uv=mesh.uv;Color[] colors=mesh.colors;
var outPoints=new List<Vector3>();var outNormals=new List<Vector3>();var outUVs=new List<Vector2>();var outColors=new List<Color>();var triangles=new List<int>();
// Each corner is moved into frame space; a normal, UV or colour array whose length does not match
// the vertex count is replaced by up, zero or white.
int[] sourceTriangles=mesh.triangles;for(int t=0;t<sourceTriangles.Length;t+=3){var vertices=new List<Vertex>();for(int corner=0;corner<3;corner++){int index=sourceTriangles[t+corner];vertices.Add(new Vertex{P=frame.InverseTransformPoint(source.transform.TransformPoint(points[index])),N=normals.Length==points.Length?frame.InverseTransformDirection(source.transform.TransformDirection(normals[index])).normalized:Vector3.up,UV=uv.Length==points.Length?uv[index]:Vector2.zero,Color=colors.Length==points.Length?colors[index]:Color.white});}
// Keep only the part of each triangle that lies behind the cut plane.
const float centreBand=.3f;var frontPanel=new List<Vertex>();
// Clips against the plane one edge at a time: kept corners are copied, and a crossing point is
// added wherever an edge changes side.
for(int i=0;i<vertices.Count;i++){var a=vertices[i];var b=vertices[(i+1)%vertices.Count];bool aFront=a.P.z<=-centreBand,bFront=b.P.z<=-centreBand;if(aFront)frontPanel.Add(a);
// The two ends lie on different sides here, so their z values differ and t stays between 0 and 1.
if(aFront!=bFront)frontPanel.Add(Vertex.Lerp(a,b,(-centreBand-a.P.z)/(b.P.z-a.P.z)));}
if(frontPanel.Count>=3){int start=outPoints.Count;foreach(var v in frontPanel){outPoints.Add(v.P);outNormals.Add(v.N);outUVs.Add(v.UV);outColors.Add(v.Color);}
// A clipped triangle has at most four corners, fanned from the first. For example, corners at z
// -1, -1 and 0 keep two and add two crossings, giving two triangles.
for(int v=1;v<frontPanel.Count-1;v++)triangles.AddRange(new[]{start,start+v,start+v+1});}
}
var result=new Mesh{name="OriginalRearWindVane"};result.SetVertices(outPoints);result.SetNormals(outNormals);result.SetUVs(0,outUVs);result.SetColors(outColors);result.SetTriangles(triangles,0);result.RecalculateTangents();result.RecalculateBounds();return result;}
struct Vertex{internal Vector3 P,N;internal Vector2 UV;internal Color Color;
// Interpolates position, normal, UV and colour along an edge.
internal static Vertex Lerp(Vertex a,Vertex b,float t)=>new Vertex{P=Vector3.Lerp(a.P,b.P,t),N=Vector3.Lerp(a.N,b.N,t).normalized,UV=Vector2.Lerp(a.UV,b.UV,t),Color=Color.Lerp(a.Color,b.Color,t)};}
}}
