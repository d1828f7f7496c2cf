/*
 * Tests the assembly's static geometry and rule calls directly, without loading the plug-in. These
 * cover the Design mesh builders, the TowerStretch and NativeSailShape deformations, Layout's
 * derived heights, material filtering and generated textures. Each test feeds fixed numbers and
 * checks exact results or invariants, and no state is shared between tests.
 */
using System;
using System.Linq;
using NordicWindmill;
using Xunit;

// Jobs 7-12: the public calls of the assembly.
public sealed class DesignTests
{
    /// <summary>
    /// Passes when the two points are within 1e-4 of each other, and prints both points on failure.
    /// </summary>
    static void Near(Point expected, Point actual) => Assert.True((expected - actual).Length < 1e-4f, $"expected ({expected.X}, {expected.Y}, {expected.Z}), got ({actual.X}, {actual.Y}, {actual.Z})");

    /// <summary>
    /// Gives the distance from the Z axis, ignoring Z, which measures how far rotor canvas reaches.
    /// </summary>
    static float Distance(Point p) => (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);

    [Fact]
    public void DesignModelsBuildWholeSurfacesOfTheirSizes()
    {
        var models = new[] { Design.Tower(10f, 2f), Design.UpperTower(4f, 1.5f, 1.2f), Design.Roof(2f), Design.SquareRoof(1f), Design.Rotor(3f), Design.VanillaFrameExtension(3f, 1.5f) };
        // For every surface of every model, the triangle list must be non-empty, a multiple of
        // three and index only existing vertices, with two UV floats per vertex.
        Assert.All(models.SelectMany(m => m.Surfaces.Values), s =>
        {
            Assert.True(s.Triangles.Count > 0 && s.Triangles.Count % 3 == 0 && s.Triangles.All(i => i >= 0 && i < s.Vertices.Count));
            Assert.Equal(s.Vertices.Count * 2, s.UV.Count);
        });
        Model tower = models[0];
        // Tower(10, 2) keeps its stone no higher than 3.2, checked to three decimals.
        Assert.Equal(3.2f, tower.Surfaces[Finish.Stone].Vertices.Max(p => p.Y), 3);
        // At the top of a 10-high tower, the wood reaches a horizontal radius of 1.4.
        Assert.Equal(1.4f, tower.Surfaces[Finish.Wood].Vertices.Where(p => p.Y > 9.99f).Max(p => new Point(p.X, 0, p.Z).Length), 2);
        // Rotor(3) canvas stays between 2.7 and 3 from the axis.
        Assert.InRange(models[4].Surfaces[Finish.Canvas].Vertices.Max(Distance), 2.7f, 3f);
    }

    [Fact]
    public void NonPositiveSizesThrow()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Design.Tower(0f, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => Design.Tower(1f, -1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => Design.Rotor(0f));
        // For Layout.Create, the second, third and fourth arguments are the ones checked here.
        Assert.Throws<ArgumentOutOfRangeException>(() => Layout.Create(0f, 0f, 1f, 1f, 0f, 1f, 1f, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => Layout.Create(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => Layout.Create(0f, 1f, 1f, -1f, 0f, 1f, 1f, 1f));
    }

    [Fact]
    public void TowerStretchLiftsAndWidensOnlyAboveTheRail()
    {
        // Points below the rail height of 3.76 are returned unchanged.
        Near(new Point(1f, 2f, .5f), TowerStretch.Position(new Point(1f, 2f, .5f), 3.76f, 6f, 4f, 1.2f));
        // Y = 4.88 lies (4.88 − 3.76) / (6 − 3.76) = 0.5 of the way from rail to top, so it is
        // lifted by 0.5 × 4 = 2 and widened by 1 + 0.5 × 0.2 = 1.1.
        Near(new Point(1.1f, 6.88f, 0f), TowerStretch.Position(new Point(1f, 4.88f, 0f), 3.76f, 6f, 4f, 1.2f));
        // At the top the full lift of 4 and full widening of 1.2 apply.
        Near(new Point(1.2f, 10f, 0f), TowerStretch.Position(new Point(1f, 6f, 0f), 3.76f, 6f, 4f, 1.2f));
        Near(new Point(1f, 0f, 0f), TowerStretch.Normal(new Point(1f, 5f, 0f), new Point(1f, 0f, 0f), 3.76f, 6f, 4f, 1f));
        // With widening, the normal tilts downward yet stays unit length.
        Point flared = TowerStretch.Normal(new Point(1f, 5f, 0f), new Point(1f, 0f, 0f), 3.76f, 6f, 4f, 1.2f);
        Assert.True(flared.Y < 0f && Math.Abs(flared.Length - 1f) < 1e-4f);
    }

    [Fact]
    public void NativeSailShapeBendsOnlyTheOuterSails()
    {
        // All-unit widths with zero angles must leave both positions and normals unchanged.
        var neutral = new SailSettings { Radius = 1f, TipLength = 1f, InnerWidth = 1f, MiddleWidth = 1f, TipWidth = 1f, MiddleAngle = 0f, TipAngle = 0f };
        var points = new[] { new Point(0f, 3f, .1f), new Point(.4f, 8f, 0f), new Point(-9f, 1f, .2f), new Point(2f, -7f, 0f) };
        Assert.All(points, p => Near(p, NativeSailShape.Position(p, 10f, neutral)));
        Assert.All(points, p => Near(new Point(0f, 0f, 1f), NativeSailShape.Normal(p, new Point(0f, 0f, 1f), 10f, neutral, 0)));
        // Default settings leave a point at radius 3 in place, but move one near radius 8 by more
        // than 0.5.
        Near(points[0], NativeSailShape.Position(points[0], 10f, new SailSettings()));
        Assert.True((NativeSailShape.Position(points[1], 10f, new SailSettings()) - points[1]).Length > .5f);
        // +Y maps to blade 0, +X to 1, −Y to 2 and −X to 3, and the diagonal (1, 1) falls to blade
        // 0.
        Assert.Equal(new[] { 0, 1, 2, 3, 0 }, new[] { new Point(0f, 1f, 0f), new Point(1f, 0f, 0f), new Point(0f, -1f, 0f), new Point(-1f, 0f, 0f), new Point(1f, 1f, 0f) }.Select(NativeSailShape.Blade));
        // Local and World undo each other for every blade index.
        Assert.All(Enumerable.Range(0, 4), b => Near(points[1], NativeSailShape.World(NativeSailShape.Local(points[1], b), b)));
        // With arguments 4, 8 and 1.5, radius 8 becomes 6 with Z kept, while a point inside radius
        // 1 is not moved.
        Near(new Point(0f, 6f, .3f), NativeSailShape.NormalizeRadius(new Point(0f, 8f, .3f), 4f, 8f, 1.5f));
        Near(points[2] * .1f, NativeSailShape.NormalizeRadius(points[2] * .1f, 4f, 8f, 1.5f));
    }

    [Fact]
    public void LayoutLiftsByTheExtraHeight()
    {
        Layout l = Layout.Create(0f, 4f, 2f, 1f, -.3f, 1.5f, 2f, 1f);
        // These arguments give a lift of 2, a roof base of 5.92, a centre of 7.708, a radius of 4,
        // and a rotor plane of 0.3, which is the sign-flipped −0.3.
        Assert.Equal((2f, 5.92f, 7.708f, 4f, .3f), (l.TowerLift, l.RoofBase, l.Centre, l.Radius, l.RotorPlane));
        // The total height is the centre plus 1.04 radii.
        Assert.Equal(7.708f + 4f * 1.04f, l.TotalHeight, 4);
    }

    [Theory]
    [InlineData("Custom/Piece", "wood_pole", true, true)]
    [InlineData("Custom/Piece", "Wood_SNOW", true, false)]
    [InlineData("Custom/Piece", "ghost_wall", true, false)]
    [InlineData("Custom/Piece", "wall_Worn", true, false)]
    [InlineData("Custom/Piece", "broken", true, false)]
    [InlineData("Custom/Piece", "wood_pole", false, false)]
    [InlineData("Custom/Piece", "", true, false)]
    [InlineData("Standard", "wood_pole", true, false)]
    public void OnlyTexturedPlainPieceMaterialsAreUsable(string shader, string material, bool textured, bool usable) =>
        Assert.Equal(usable, MaterialRules.Usable(shader, material, textured));

    [Fact]
    public void OpaqueTexturesAreOpaqueAndStoneHasMortarLines()
    {
        UnityEngine.Texture2D stone = OpaqueTexture.Create("Stone"), wood = OpaqueTexture.Create("Wood");
        // Pixel (5, 0) of the stone lies on a mortar line.
        UnityEngine.Color mortar = stone.GetPixel(5, 0), grain = wood.GetPixel(10, 10);
        // Mortar is the 0.48/0.50 base darkened to 0.65 and fully opaque.
        Assert.Equal((.48f * .65f, .50f * .65f, 1f), (mortar.r, mortar.g, mortar.a));
        Assert.Equal(1f, grain.a);
        // Wood grain stays within ±10% of the 0.48 red base.
        Assert.InRange(grain.r, .48f * .9f, .48f * 1.1f);
        Assert.Equal(("Opaque_Stone", UnityEngine.TextureWrapMode.Repeat), (stone.name, stone.wrapMode));
    }
}
