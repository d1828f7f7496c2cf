/*
 * Maps rotor-space points onto a three-segment sail. Local and World rotate by quarter turns so
 * that each blade is handled as if it pointed along +Y. Position picks a blade by angle, bends the
 * point with Candidate and blends toward the result by distance from the axis. NormalizeRadius
 * rescales distance, and Normal carries a normal through the same mapping.
 */
using System;
namespace NordicWindmill
{
    public sealed class SailSettings
    {
        public float Radius=1.25f,InnerLength=1f,MiddleLength=1f,TipLength=0.85f,
            InnerWidth=1.15f,MiddleWidth=1.4f,TipWidth=0.65f,MiddleAngle=-8,TipAngle=30;
    }
    public static class NativeSailShape
    {
        /// <summary>
        /// Blade 1 turns world +X into local +Y, and World undoes the rotation with the remaining
        /// quarter turns.
        /// </summary>
        public static Point Local(Point p,int blade)
        {
            switch(blade&3)
            {
                case 1:return new Point(-p.Y,p.X,p.Z);
                case 2:return new Point(-p.X,-p.Y,p.Z);
                case 3:return new Point(p.Y,-p.X,p.Z);
                default:return p;
            }
        }
        public static Point World(Point p,int blade){return Local(p,(4-blade)&3);}
        public static float Root(float radius){return radius*0.2f;}
        public static float InnerEnd(float radius){return radius*0.85f*0.46f;}
        public static float MiddleEnd(float radius){return radius*0.85f*0.76f;}
        public static int Blade(Point p){return Math.Abs(p.Y)>=Math.Abs(p.X)?(p.Y>=0?0:2):(p.X>=0?1:3);}
        private static Point Candidate(Point p,float radius,SailSettings s,int blade)
        {
            // Points at or inside root stay put. With radius 1 and the default settings, the inner
            // end 0.391 maps to span 0.2+0.191*1.25=0.439 with width 1.4375, which matches where
            // the middle branch starts.
            Point l=Local(p,blade);float root=Root(radius),inner=InnerEnd(radius),middle=MiddleEnd(radius),tip=radius*0.85f;
            if(l.Y<=root)return p;float span,offset=0,width;
            float middleAngle=s.MiddleAngle*(float)Math.PI/180,tipAngle=s.TipAngle*(float)Math.PI/180;
            float innerLength=(inner-root)*s.InnerLength*s.Radius,middleLength=(middle-inner)*s.MiddleLength*s.Radius;
            if(l.Y<=inner)
            {
                float t=(l.Y-root)/(inner-root);span=root+innerLength*t;width=1+(s.Radius*s.InnerWidth-1)*t;
            }
            else if(l.Y<=middle)
            {
                float t=(l.Y-inner)/(middle-inner);offset=(float)Math.Sin(middleAngle)*middleLength*t;
                span=root+innerLength+(float)Math.Cos(middleAngle)*middleLength*t;
                width=s.Radius*(s.InnerWidth+(s.MiddleWidth-s.InnerWidth)*t);
            }
            else
            {
                // Past tip, the length keeps growing while the width holds at TipWidth.
                float t=(l.Y-middle)/(tip-middle);float tipLength=(l.Y-middle)*s.TipLength*s.Radius;
                offset=(float)Math.Sin(middleAngle)*middleLength+(float)Math.Sin(tipAngle)*tipLength;
                span=root+innerLength+(float)Math.Cos(middleAngle)*middleLength+(float)Math.Cos(tipAngle)*tipLength;
                width=s.Radius*(s.MiddleWidth+(s.TipWidth-s.MiddleWidth)*Math.Min(1f,t));
            }
            return World(new Point(offset+l.X*width,span,l.Z),blade);
        }
        public static Point Position(Point p,float radius,SailSettings s,int unused=0)
        {
            // The angle is measured from +Y toward +X and shifted by 20 degrees, so blade 0 covers
            // -20 to 70 degrees. The blade argument is not read.
            float angle=(float)(Math.Atan2(p.X,p.Y)*180/Math.PI)+20;
            int blade=((int)Math.Floor(angle/90f)%4+4)%4;
            // b runs from 0 at 0.445r to 1 at 0.565r and is then smoothstepped, so 0.505r gives
            // 0.5.
            float distance=(float)Math.Sqrt(p.X*p.X+p.Y*p.Y);float b=Math.Max(0f,Math.Min(1f,(distance-radius*0.445f)/(radius*0.12f)));
            b=b*b*(3-2*b);
            Point c=Candidate(p,radius,s,blade);
            return p+(c-p)*b;
        }
        public static Point NormalizeRadius(Point p,float nativeRadius,float rawMaximum,float targetMultiplier)
        {
            float inner=nativeRadius*0.445f,distance=(float)Math.Sqrt(p.X*p.X+p.Y*p.Y);
            if(distance<=inner||rawMaximum<=inner)return p;
            // A linear remap that keeps inner fixed and sends rawMaximum to
            // nativeRadius*targetMultiplier.
            float scaled=inner+(distance-inner)*(nativeRadius*targetMultiplier-inner)/(rawMaximum-inner);
            return new Point(p.X*scaled/distance,p.Y*scaled/distance,p.Z);
        }
        public static Point Normal(Point p,Point normal,float radius,SailSettings s,int blade)
        {
            // Uses central differences, and 5000 is 1/(2e-4).
            var pu=(Position(p+new Point(1e-4f,0,0),radius,s,blade)-Position(p-new Point(1e-4f,0,0),radius,s,blade))*5000;
            var pv=(Position(p+new Point(0,1e-4f,0),radius,s,blade)-Position(p-new Point(0,1e-4f,0),radius,s,blade))*5000;
            float den=pu.X*pv.Y-pv.X*pu.Y;
            // Applies the inverse transpose of the XY Jacobian and keeps Z. A determinant below
            // 1e-5, a mirrored one included, returns the normal as given.
            return den<1e-5f?normal:new Point((pv.Y*normal.X-pu.Y*normal.Y)/den,(-pv.X*normal.X+pu.X*normal.Y)/den,normal.Z).Normal;
        }
    }
}
