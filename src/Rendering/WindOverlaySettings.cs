/*
 * Holds wind overlay options. Clone returns a memberwise copy, and EffectiveSpacingPt replaces a
 * SpacingPt of zero or less with 32 for arrows and 48 for any other glyph.
 */
using System;

namespace GURU2.Rendering
{
    public sealed class WindOverlaySettings
    {
        public WindOverlaySettings Clone() => (WindOverlaySettings)MemberwiseClone();
        public WindGlyph Glyph;
        public double SpacingPt;
        public double ReferenceSpeed;
        public Boolean StormRelative;
        public Boolean MapLength;
        public Boolean Outline = true;
        public SlimDX.Color4 Color = new SlimDX.Color4(1f, 0f, 0f, 0f);
        public double MapKmPerReference = 5.0;
        public double EffectiveSpacingPt => SpacingPt > 0 ? SpacingPt : Glyph == WindGlyph.Arrows ? 32.0 : 48.0;
    }
}
