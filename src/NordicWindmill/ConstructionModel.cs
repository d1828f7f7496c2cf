/*
 * Builds procedural windmill geometry as plain lists of points, triangle indices and UVs grouped
 * by finish, and works out the sizes used to place it. Design methods create a Model and either
 * call its Beam, Wall and Ring helpers or add quads and triangles straight to the Surface for a
 * finish. Every primitive appends its own vertices, so faces share no vertices. Layout turns
 * native measurements and multipliers into heights and radii, and MaterialRules decides which
 * existing materials may be reused.
 */
using System;
using System.Collections.Generic;
namespace NordicWindmill{public struct Point{
public float X,Y,Z;
public Point(float x,float y,float z){X=x;Y=y;Z=z;}
public static Point operator+(Point a,Point b){return new Point(a.X+b.X,a.Y+b.Y,a.Z+b.Z);}
public static Point operator-(Point a,Point b){return new Point(a.X-b.X,a.Y-b.Y,a.Z-b.Z);}
public static Point operator*(Point a,float b){return new Point(a.X*b,a.Y*b,a.Z*b);}
public float Length{get{return (float)Math.Sqrt(X*X+Y*Y+Z*Z);}}
/// <summary>
/// Divides by at least 0.00001, so a zero-length vector comes back as zero instead of NaN.
/// </summary>
public Point Normal{get{return this*(1f/Math.Max(0.00001f,Length));}}
public static Point Cross(Point a,Point b){return new Point(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);}}
/// <summary>
/// UV holds two floats per vertex. Quad UVs are in world units, so textures tile with size: a quad
/// 2 long and 0.5 high gets (0,0),(2,0),(2,0.5),(0,0.5). Both triangles fan from the first corner,
/// so corners must be given in order around the edge.
/// </summary>
public sealed class Surface{public readonly List<Point> Vertices=new List<Point>();public readonly List<int> Triangles=new List<int>();public readonly List<float> UV=new List<float>();public void Quad(Point a,Point b,Point c,Point d){int i=Vertices.Count;Vertices.AddRange(new[]{a,b,c,d});float u1=(b-a).Length,v1=(d-a).Length;UV.AddRange(new float[]{0,0,u1,0,u1,v1,0,v1});Triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3});}
public void Triangle(Point a,Point b,Point c){int i=Vertices.Count;Vertices.AddRange(new[]{a,b,c});UV.AddRange(new float[]{0,0,1,0,.5f,1});Triangles.AddRange(new[]{i,i+1,i+2});}}
public sealed class Model{public readonly Dictionary<Finish,Surface> Surfaces=new Dictionary<Finish,Surface>();
/// <summary>
/// Creates the surface for a finish on first use, so callers never register finishes beforehand.
/// </summary>
public Surface Get(Finish finish){Surface s;if(!Surfaces.TryGetValue(finish,out s))Surfaces.Add(finish,s=new Surface());return s;}
/// <summary>
/// Side is crossed with world up unless the axis is nearly vertical (|Y| of 0.9 or more), where Z
/// is used so the cross product does not collapse. Top is perpendicular to both, giving a box that
/// is width across and depth high.
/// </summary>
public void Beam(Point start,Point end,float width,float depth,Finish finish){Point axis=(end-start).Normal,side=Point.Cross(axis,Math.Abs(axis.Y)<.9f?new Point(0,1,0):new Point(0,0,1)).Normal*(width*.5f),top=Point.Cross(axis,side.Normal).Normal*(depth*.5f);
// Eight corners, four at each end, closed by two end caps and four side faces.
Point[] v={start-side-top,start+side-top,start+side+top,start-side+top,end-side-top,end+side-top,end+side+top,end-side+top};Surface s=Get(finish);s.Quad(v[0],v[3],v[2],v[1]);s.Quad(v[4],v[5],v[6],v[7]);s.Quad(v[0],v[1],v[5],v[4]);s.Quad(v[1],v[2],v[6],v[5]);s.Quad(v[2],v[3],v[7],v[6]);s.Quad(v[3],v[0],v[4],v[7]);}
/// <summary>
/// The back face is pushed along the negated face normal by the thickness and listed in reverse
/// order so it faces away; four edge quads close the slab.
/// </summary>
public void Wall(Point a,Point b,Point c,Point d,float thickness,Finish finish){Point n=Point.Cross(b-a,c-a).Normal*-thickness;Surface s=Get(finish);s.Quad(a,b,c,d);s.Quad(a+n,d+n,c+n,b+n);s.Quad(a,a+n,b+n,b);s.Quad(b,b+n,c+n,c);s.Quad(c,c+n,d+n,d);s.Quad(d,d+n,a+n,a);}
/// <summary>
/// Each of the sides quads covers one angular step of the band between the bottom and top radii;
/// offset turns the whole ring.
/// </summary>
public void Ring(float bottom,float top,float lowerRadius,float upperRadius,int sides,Finish finish,float offset=0f){Surface s=Get(finish);for(int i=0;i<sides;i++){float a=offset+(float)(2*Math.PI*i/sides),b=offset+(float)(2*Math.PI*(i+1)/sides);Point p0=Radial(a,lowerRadius,bottom),p1=Radial(b,lowerRadius,bottom),p2=Radial(b,upperRadius,top),p3=Radial(a,upperRadius,top);s.Quad(p0,p3,p2,p1);}}
public static Point Radial(float angle,float radius,float y){return new Point((float)Math.Cos(angle)*radius,y,(float)Math.Sin(angle)*radius);}}
public static class Design{
/// <summary>
/// Octagonal frame: each side gets a plank wall, a corner post, three tiers of horizontal beams
/// with crossed diagonals, a top beam, and floor and ceiling triangles to the centre axis.
/// </summary>
public static Model UpperTower(float height,float bottomRadius,float topRadius){Model m=new Model();for(int i=0;i<8;i++){float a0=(float)(2*Math.PI*i/8),a1=(float)(2*Math.PI*(i+1)/8);Point b0=Model.Radial(a0,bottomRadius,0),b1=Model.Radial(a1,bottomRadius,0),t0=Model.Radial(a0,topRadius,height),t1=Model.Radial(a1,topRadius,height);m.Wall(b0,t0,t1,b1,.07f,Finish.Wood);m.Beam(b0,t0,.12f,.12f,Finish.DarkWood);for(int j=0;j<3;j++){float u=j/3f,v=(j+1)/3f;Point a=b0+(t0-b0)*u,b=b1+(t1-b1)*u,c=b0+(t0-b0)*v;Point e=b1+(t1-b1)*v;m.Beam(a,b,.12f,.12f,Finish.DarkWood);m.Beam(a,e,.08f,.08f,Finish.DarkWood);m.Beam(b,c,.08f,.08f,Finish.DarkWood);}m.Beam(t0,t1,.15f,.15f,Finish.DarkWood);m.Get(Finish.DarkWood).Triangle(new Point(0,0,0),b0,b1);m.Get(Finish.DarkWood).Triangle(new Point(0,height,0),t1,t0);}return m;}
/// <summary>
/// The stone base ends at 32% of the height, and the top radius is 70% of the base radius.
/// </summary>
public static Model Tower(float height,float radius,bool includeRoof=true){if(height<=0||radius<=0)throw new ArgumentOutOfRangeException();Model m=new Model();float shoulder=height*.32f,top=radius*.7f;
// 32 stone wall segments lean inward from 96.5% to 90% of the radius between the ground and the
// shoulder.
int faces=32;for(int i=0;i<faces;i++){float a=(float)(2*Math.PI*i/faces),b=(float)(2*Math.PI*(i+1)/faces);m.Wall(Model.Radial(a,radius*.965f,0),Model.Radial(a,radius*.9f,shoulder),Model.Radial(b,radius*.9f,shoulder),Model.Radial(b,radius*.965f,0),radius*.06f,Finish.Stone);
}
// Staggered stone courses narrowing towards the shoulder.
int rings=Math.Max(4,(int)(shoulder/(radius*.26f)));for(int r=0;r<rings;r++){float y0=shoulder*r/rings+.014f,y1=shoulder*(r+1)/rings-.014f;int stones=16;float offset=(r%2)*(float)Math.PI/stones;for(int i=0;i<stones;i++){float a=(float)(2*Math.PI*i/stones)+offset+.012f,b=(float)(2*Math.PI*(i+1)/stones)+offset-.012f;float outer=radius*(1-.09f*r/rings);var surface=m.Get(Finish.Stone);surface.Quad(Model.Radial(a,outer,y0),Model.Radial(a,outer,y1),Model.Radial(b,outer,y1),Model.Radial(b,outer,y0));surface.Quad(Model.Radial(a,outer,y1),Model.Radial(a,outer*.96f,y1),Model.Radial(b,outer*.96f,y1),Model.Radial(b,outer,y1));surface.Quad(Model.Radial(a,outer*.96f,y0),Model.Radial(a,outer*.96f,y1),Model.Radial(a,outer,y1),Model.Radial(a,outer,y0));surface.Quad(Model.Radial(b,outer,y0),Model.Radial(b,outer,y1),Model.Radial(b,outer*.96f,y1),Model.Radial(b,outer*.96f,y0));}}
// Eight tapering plank panels above the stone base, each with a braced frame.
float ringRadius=radius*.9f,beam=radius*.09f;for(int i=0;i<8;i++){float a=(float)(2*Math.PI*i/8),b=(float)(2*Math.PI*(i+1)/8);Point p0=Model.Radial(a,ringRadius,shoulder),p1=Model.Radial(b,ringRadius,shoulder),p2=Model.Radial(a,top,height),p3=Model.Radial(b,top,height);for(int j=0;j<8;j++){float u=j/8f,v=(j+1)/8f;m.Wall(p0+(p1-p0)*u,p2+(p3-p2)*u,p2+(p3-p2)*v,p0+(p1-p0)*v,radius*.025f,Finish.Wood);}m.Beam(p0,p2,beam,beam,Finish.DarkWood);for(int j=0;j<3;j++){float u=j/3f,v=(j+1)/3f;var a0=p0+(p2-p0)*u;var b0=p1+(p3-p1)*u;var a1=p0+(p2-p0)*v;var b1=p1+(p3-p1)*v;m.Beam(a0,b0,beam,beam,Finish.DarkWood);m.Beam(a0,b1,beam*.65f,beam*.65f,Finish.DarkWood);m.Beam(b0,a1,beam*.65f,beam*.65f,Finish.DarkWood);}m.Beam(p2,p3,beam*1.5f,beam*1.5f,Finish.DarkWood);}
// RoundPole builds an octagonal pole that tapers to 85% of its radius at the end, with both ends
// capped.
if(includeRoof)AddRoof(m,height,radius);return m;}private static void RoundPole(Model model,Point start,Point end,float radius){Point axis=(end-start).Normal,side=Point.Cross(axis,new Point(0,0,1)).Normal,depth=Point.Cross(axis,side).Normal;for(int i=0;i<8;i++){float a=(float)(i*Math.PI/4),b=(float)((i+1)*Math.PI/4);Point c0=side*((float)Math.Cos(a)*radius)+depth*((float)Math.Sin(a)*radius),c1=side*((float)Math.Cos(b)*radius)+depth*((float)Math.Sin(b)*radius);model.Get(Finish.Wood).Quad(start+c0,start+c1,end+c1*.85f,end+c0*.85f);model.Get(Finish.Wood).Triangle(start,start+c1,start+c0);model.Get(Finish.Wood).Triangle(end,end+c0*.85f,end+c1*.85f);}}
/// <summary>
/// For each of four arms, poles run from the native frame out to the multiplier-scaled length;
/// bottom and inner are 85% and 50% of the native radius.
/// </summary>
public static Model VanillaFrameExtension(float nativeRadius,float multiplier){Model m=new Model();float bottom=nativeRadius*.85f,inner=nativeRadius*.5f;for(int i=0;i<4;i++){float angle=(float)(i*Math.PI/2);Func<float,float,Point> point=(x,y)=>BladePoint(x,y,0,angle);RoundPole(m,point(0,bottom*.6f),point(0,bottom*multiplier),.045f);RoundPole(m,point(inner,bottom*.9f),point(inner*multiplier,bottom*multiplier),.036f);RoundPole(m,point(0,bottom*multiplier),point(inner*multiplier,bottom*multiplier),.04f);RoundPole(m,point(0,bottom),point(inner,bottom),.032f);}return m;}
/// <summary>
/// Builds a pyramid of height 0.7 over a square. Each slope also gets an underside copy lowered by
/// 0.05 with reversed winding, plus eave and hip beams and a floor quad.
/// </summary>
public static Model SquareRoof(float halfWidth){Model m=new Model();float h=halfWidth,pitch=.7f;Point[] corners={new Point(-h,0,-h),new Point(-h,0,h),new Point(h,0,h),new Point(h,0,-h)};Point apex=new Point(0,pitch,0);for(int i=0;i<4;i++){Point a=corners[i],b=corners[(i+1)%4];m.Get(Finish.Roof).Triangle(a,b,apex);m.Get(Finish.Roof).Triangle(a+new Point(0,-.05f,0),apex+new Point(0,-.05f,0),b+new Point(0,-.05f,0));m.Beam(a,b,.12f,.12f,Finish.DarkWood);m.Beam(a,apex,.08f,.08f,Finish.DarkWood);}m.Get(Finish.DarkWood).Quad(corners[0],corners[3],corners[2],corners[1]);return m;}
public static Model Roof(float radius){Model m=new Model();AddRoof(m,0,radius);return m;}
/// <summary>
/// The collar ring at the roof base has a radius of 0.84 of the tower radius and a height of 0.16
/// of it.
/// </summary>
private static void AddRoof(Model m,float height,float radius){float s=radius*.7f,beam=radius*.09f;m.Ring(height-.08f*radius,height+.08f*radius,s*1.2f,s*1.2f,8,Finish.DarkWood);
// Ten cone courses rise 1.15 of the radius above the collar while their radius falls from 0.963 to
// 0.025 of it, and each course gets a thin dark lip. Top is therefore the cone apex, where a post
// and two slanting arms form the finial.
for(int i=0;i<10;i++){float a=i/10f,b=(i+1)/10f,lower=s*1.34f*(1-a)+radius*.025f,upper=s*1.34f*(1-b)+radius*.025f;m.Ring(height+radius*.08f+radius*1.15f*a,height+radius*.08f+radius*1.15f*b,lower,upper,24,Finish.Roof);m.Ring(height+radius*.08f+radius*1.15f*a-.015f,height+radius*.08f+radius*1.15f*a+.015f,lower*1.015f,lower,24,Finish.DarkWood);}float top=height+radius*1.23f;m.Beam(new Point(0,top-.1f*radius,0),new Point(0,top+.35f*radius,0),beam,beam,Finish.DarkWood);m.Beam(new Point(0,top+.1f*radius,0),new Point(radius*.2f,top+.35f*radius,0),beam*.7f,beam*.7f,Finish.DarkWood);m.Beam(new Point(0,top+.1f*radius,0),new Point(-radius*.2f,top+.35f*radius,0),beam*.7f,beam*.7f,Finish.DarkWood);}
/// <summary>
/// Rotates (x, y) about the Z axis by angle; z is left unchanged.
/// </summary>
private static Point BladePoint(float x,float y,float z,float angle){return new Point(x*(float)Math.Cos(angle)-y*(float)Math.Sin(angle),x*(float)Math.Sin(angle)+y*(float)Math.Cos(angle),z);}
/// <summary>
/// Every arm is built in one arm frame and turned a quarter turn from the last by BladePoint.
/// </summary>
public static Model Rotor(float radius){if(radius<=0)throw new ArgumentOutOfRangeException();Model m=new Model();
for(int arm=0;arm<4;arm++){float angle=arm*(float)Math.PI/2;
Func<float,float,float,Point> point=(x,y,z)=>BladePoint(x,y,z,angle);
float spar=radius*.026f;
// Main spar running from the hub to the tip of the arm.
m.Beam(point(0,radius*.04f,0),point(-radius*.065f,radius,0),spar*1.4f,spar,Finish.DarkWood);
// Each sail is built from nine sections of three canvas panels,
// widening towards the tip and slightly twisted.
for(int i=0;i<9;i++){float v0=i/9f,v1=(i+1)/9f,y0=radius*(.23f+.75f*v0),y1=radius*(.23f+.75f*v1),w0=radius*(.09f+.16f*(float)Math.Sin(v0*Math.PI*.65)),w1=radius*(.09f+.16f*(float)Math.Sin(v1*Math.PI*.65)),x0=-radius*.065f*v0,x1=-radius*.065f*v1;for(int j=0;j<3;j++){float u0=(j+.04f)/3-.18f,u1=(j+.96f)/3-.18f;float xa=x0+w0*u0,xb=x0+w0*u1,xc=x1+w1*u1,xd=x1+w1*u0;float za0=w0*u0*.28f,zb0=w0*u1*.28f,za1=w1*u1*.28f,zb1=w1*u0*.28f;Point a=point(xa,y0,za0),b=point(xb,y0,zb0),c=point(xc,y1,za1),d=point(xd,y1,zb1);Point side=new Point(0,0,radius*.006f);var canvas=m.Get(Finish.Canvas);canvas.Quad(a,b,c,d);canvas.Quad(a-side,d-side,c-side,b-side);canvas.Quad(a-side,b-side,b,a);canvas.Quad(d,c,c-side,d-side);canvas.Quad(a,d,d-side,a-side);canvas.Quad(b-side,c-side,c,b);}
// Batten across the lower edge of each section.
m.Beam(point(x0-w0*.18f,y0,-.01f),point(x0+w0*.82f,y0,w0*.23f),spar*.5f,spar*.5f,Finish.Wood);
}
// The two edge rails follow the sail outline with the panels' width curve, 0.09 of the radius at
// the root up to 0.25 about 77% of the way out. They sit at the -0.18 and 0.82 width offsets,
// tilted by the same 0.28 z factor.
foreach(float tipAlong in new[]{-.18f,.82f}){for(int i=0;i<12;i++){float v0=i/12f,v1=(i+1)/12f;float w0=radius*(.09f+.16f*(float)Math.Sin(v0*Math.PI*.65)),w1=radius*(.09f+.16f*(float)Math.Sin(v1*Math.PI*.65));m.Beam(point(-radius*.065f*v0+w0*tipAlong,radius*(.23f+.75f*v0),w0*tipAlong*.28f),point(-radius*.065f*v1+w1*tipAlong,radius*(.23f+.75f*v1),w1*tipAlong*.28f),spar*.7f,spar*.7f,Finish.Wood);
}
}
}
// 16-sided iron hub with a wooden front cap.
 for(int i=0;i<16;i++){float a0=(float)(2*Math.PI*i/16),a1=(float)(2*Math.PI*(i+1)/16);float h=radius*.085f;Point b0=new Point((float)Math.Cos(a0)*h,(float)Math.Sin(a0)*h,-h),b1=new Point((float)Math.Cos(a1)*h,(float)Math.Sin(a1)*h,-h),t0=new Point(b0.X,b0.Y,h),t1=new Point(b1.X,b1.Y,h);m.Get(Finish.Iron).Quad(b0,b1,t1,t0);m.Get(Finish.DarkWood).Triangle(new Point(0,0,h),t0,t1);}
return m;}}
/// <summary>
/// TowerLift is the extra height from the height multiplier, and the rotor centre and roof base
/// rise by it. Example: ground 0, original height 8, height multiplier 1.5, native radius 5 and
/// blade multiplier 1.2 give lift 4, radius 6, centre 9.708 and total height max(9.708+6.24, 12) =
/// 15.948.
/// </summary>
public sealed class Layout{public float Ground,Centre,Radius,TowerRadius,RotorPlane,TotalHeight,TowerLift,RoofBase;public static Layout Create(float ground,float originalHeight,float nativeRadius,float towerRadius,float nativePlane,float heightMultiplier,float bladeMultiplier,float widthMultiplier,float nativeRotorHeight=5.708f){if(originalHeight<=0||nativeRadius<=0||towerRadius<=0)throw new ArgumentOutOfRangeException();Layout l=new Layout();l.Ground=ground;l.TowerLift=originalHeight*(heightMultiplier-1);l.RoofBase=3.92f+l.TowerLift;l.Radius=nativeRadius*bladeMultiplier;l.TowerRadius=towerRadius;l.Centre=nativeRotorHeight+l.TowerLift;l.TotalHeight=Math.Max(l.Centre+l.Radius*1.04f,ground+originalHeight+l.TowerLift)-ground;l.RotorPlane=Math.Abs(nativePlane);return l;}}
/// <summary>
/// Accepts only textured materials on the Custom/Piece shader whose lower-cased name contains none
/// of snow, ghost, worn or broken.
/// </summary>
public static class MaterialRules{public static bool Usable(string shader,string material,bool hasTexture){if(shader!="Custom/Piece"||!hasTexture||string.IsNullOrEmpty(material))return false;string m=material.ToLowerInvariant();return !m.Contains("snow")&&!m.Contains("ghost")&&!m.Contains("worn")&&!m.Contains("broken");}}}
