/*
 * Loads a rotor mesh stored as an embedded binary resource, checks it strictly and caches it, then
 * rebuilds it as a double-sided Unity mesh fitted to a given rotor. Create calls Read, scales the
 * stored points to the requested radius and moves them onto the rotor plane. It then maps them
 * from rotor space into the source mesh filter's local space, so the result sits correctly under
 * that filter's transform.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
namespace NordicWindmill{internal static class AuthoredRotorMesh{
/// <summary>
/// Parsed data kept after the first successful Read; a failed read throws before this is set, so
/// the next call reads again.
/// </summary>
private static Data cached;
/// <summary>
/// Expects a fixed header word, a vertex count of 3 to 1,000,000, an index count of 3 to 6,000,000
/// that is a multiple of 3, and a positive finite radius. Then come eight floats per vertex
/// (position, normal, UV) and the indices, each checked against the vertex count; trailing bytes
/// are rejected.
/// </summary>
private static Data Read(){if(cached!=null)return cached;using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("NordicWindmill.RotorMesh")){if(s==null)throw new InvalidDataException("Embedded authored rotor missing.");using(BinaryReader r=new BinaryReader(s)){if(r.ReadUInt32()!=827479886u)throw new InvalidDataException("Invalid rotor header.");int vertices=r.ReadInt32(),indices=r.ReadInt32();float radius=r.ReadSingle();if(vertices<3||vertices>1000000||indices<3||indices>6000000||indices%3!=0||!Finite(radius)||radius<=0f)throw new InvalidDataException("Invalid rotor dimensions.");Data d=new Data{Points=new Vector3[vertices],Normals=new Vector3[vertices],UV=new Vector2[vertices],Indices=new int[indices],Radius=radius};for(int i=0;i<vertices;i++){d.Points[i]=new Vector3(Number(r),Number(r),Number(r));d.Normals[i]=new Vector3(Number(r),Number(r),Number(r));d.UV[i]=new Vector2(Number(r),Number(r));}for(int i=0;i<indices;i++){int v=r.ReadInt32();if(v<0||v>=vertices)throw new InvalidDataException("Invalid rotor index.");d.Indices[i]=v;}if(s.Position!=s.Length)throw new InvalidDataException("Unexpected rotor data.");cached=d;return d;}}}
private static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x);}
/// <summary>
/// Every vertex float goes through here, so one NaN or infinity rejects the whole resource.
/// </summary>
private static float Number(BinaryReader reader){float x=reader.ReadSingle();if(!Finite(x))throw new InvalidDataException("Nonfinite rotor vertex.");return x;}
/// <summary>
/// Points pass through the inverse of the rotor-from-source matrix, and normals through its
/// transpose, which is the inverse-transpose of that inverse. Scale example: native radius 4,
/// multiplier 1.5 and stored radius 2 give 3.
/// </summary>
internal static Mesh Create(MeshFilter source,Transform rotor,float nativeRadius,float multiplier,float nativePlane){if(!Finite(nativeRadius)||nativeRadius<=0f||!Finite(multiplier)||multiplier<=0f||!Finite(nativePlane))throw new System.ArgumentOutOfRangeException("Invalid authored rotor scale.");Data data=Read();float scale=nativeRadius*multiplier/data.Radius;Matrix4x4 transform=rotor.worldToLocalMatrix*source.transform.localToWorldMatrix;Matrix4x4 inverse=transform.inverse,normalMatrix=transform.transpose;Vector3[] points=new Vector3[data.Points.Length*2],normals=new Vector3[points.Length];Color[] colours=new Color[points.Length];for(int i=0;i<data.Points.Length;i++){Vector3 p=data.Points[i]*scale;p.z+=nativePlane;points[i]=inverse.MultiplyPoint3x4(p);normals[i]=normalMatrix.MultiplyVector(data.Normals[i]).normalized;colours[i]=Color.white;points[i+data.Points.Length]=points[i];normals[i+data.Points.Length]=-normals[i];colours[i+data.Points.Length]=Color.white;}
// The second half of the triangles indexes the duplicated vertices and swaps the last two corners,
// so each face is also drawn from behind. Doubling 40000 stored vertices gives 80000, above 65535,
// so 32-bit indices are chosen.
Mesh mesh=new Mesh{name="BlenderAuthoredNordicRotor",indexFormat=points.Length>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16};Vector2[] uv=new Vector2[points.Length];System.Array.Copy(data.UV,0,uv,0,data.Points.Length);System.Array.Copy(data.UV,0,uv,data.Points.Length,data.Points.Length);int[] indices=new int[data.Indices.Length*2];System.Array.Copy(data.Indices,indices,data.Indices.Length);for(int i=0;i<data.Indices.Length;i+=3){int j=data.Indices.Length+i;indices[j]=data.Indices[i]+data.Points.Length;indices[j+1]=data.Indices[i+2]+data.Points.Length;indices[j+2]=data.Indices[i+1]+data.Points.Length;}
mesh.vertices=points;mesh.normals=normals;mesh.uv=uv;mesh.colors=colours;mesh.subMeshCount=1;mesh.SetTriangles(indices,0);mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;}
private sealed class Data{internal Vector3[] Points;internal Vector3[] Normals;internal Vector2[] UV;internal int[] Indices;internal float Radius;}}}
