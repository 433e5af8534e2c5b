/*
 * Holds the Direct3D 11 device and the shader effects, techniques, uniform handles, input layouts
 * and small vertex buffers that drawing code reads. Initialize stores the device, then
 * CompileEffects builds the shape, text, data and plotting effects, GenerateTestBuffers fills two
 * fixed vertex buffers, and GenerateLegendBG builds the colour-bar rectangles. That order matters
 * because the buffer step reads a technique the effect step fetched. Drawing code sets uniforms
 * through the stored handles, then calls ExecuteTechnique or ExecuteTechniqueIndexed.
 * SetProjectionUniforms pushes one map projection into all three map effects and the wind overlay
 * so they stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Drawing;

using SlimDX;

using SlimDX.Direct3D11;
using System.IO;
using GURU2.Utilities;
using ICSharpCode.SharpZipLib.Zip;
using SlimDX.D3DCompiler;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace GURU2.Rendering
{
    /// <summary>
    /// Every member is static, so one set of GPU objects is shared by all callers in the process.
    /// Each handle stays null until the Initialize step that assigns it has run. When a step throws
    /// part way through one of CompileEffects' try blocks, the handles after the failing line in
    /// that block stay null.
    /// </summary>
    public static class Renderer
    {
        #region Globals

        /// <summary>
        /// Assigned first in Initialize because CompileEffects, GenerateTestBuffers,
        /// ExecuteTechnique, ExecuteTechniqueIndexed and GetDeviceInfo all go through this field.
        /// Calling any of them before Initialize dereferences null.
        /// </summary>
        public static Device device;
        public static double DPIScale;
        /// <summary>
        /// RerenderAll and ForceRerenderAll walk this list by index. An empty list makes both of
        /// them return without doing anything.
        /// </summary>
        public static List<RenderSurface> RenderSurfaces = new List<RenderSurface>();

        public static float BaseFontScaler = 1f;
        public static float BasePlaceLabelFontSize = 12;
        public static float BaseLegendFontSize = 12;
        public static float BaseDatasetLabelFontSize = 14;
        public static float BaseScaleLabelFontSize = 14;
        public static float BaseProductLabelFontSize = 16;

        // font
        public static VectorFont OpenSans;
        /// <summary>
        /// Set by GenerateLegendBG to its three background rectangles, in the order they were
        /// added. It stays null if Initialize failed before that step.
        /// </summary>
        public static OverlayPrimitiveGeometry[] ColorBarBG;
        /// <summary>
        /// Built last in GenerateLegendBG. It has the largest offsets of the four rectangles and
        /// uses ColorBarWidth itself as its width value.
        /// </summary>
        public static OverlayPrimitiveGeometry ColorBarGeometry;

        // Dictionaries
        public static Dictionary<string, MeshDatasetGeometry> MRMSGeometry = null;
        /// <summary>
        /// Set back to false at the start of the 4D block in CompileEffects. It becomes true only
        /// after that block has found the technique, fetched all seven TXT_Poly handles, built the
        /// layout and reset the values. Test this flag before using
        /// TXT_RenderGeographicalPolygon4DFill or any TXT_Poly handle.
        /// </summary>
        public static bool Polygon4DAvailable = false;

        #endregion

        #region Shapefile Options

        // Render context
        public static Effect SHP_Effect;

        // Input layout
        public static InputLayout SHP_InputLayout;
        /// <summary>
        /// Built from pass 0 of SHP_RenderLinesStyled. Its elements are the 12-byte LATLON and ID
        /// vertex plus a one-byte STYLE at offset 12.
        /// </summary>
        public static InputLayout SHP_InputLayoutStyled;
        public static InputLayout SHP_InputLayout3D;
        public static InputLayout SHP_InputLayoutCartesian;
        /// <summary>
        /// Built from pass 0 of SHP_RenderPoints2DT for a 20-byte vertex: LATLON at 0, ID at 8,
        /// UNIXTIME at 12 and DURATION at 16.
        /// </summary>
        public static InputLayout SHP_InputLayoutTemporal;
        /// <summary>
        /// Built from pass 0 of SHP_RenderPoints3DT. A float ALTITUDE at offset 8 pushes ID,
        /// UNIXTIME and DURATION four bytes later than in the 2D temporal layout, giving 24 bytes.
        /// </summary>
        public static InputLayout SHP_InputLayout3DTemporal;
        /// <summary>
        /// Built from pass 0 of SHP_RenderPoints3DTFlash. It extends the 3D temporal layout with
        /// SUBID at 24 and a float SUBTIME at 28, for 32 bytes.
        /// </summary>
        public static InputLayout SHP_InputLayout3DTemporalFlash;

        // Techniques
        public static EffectTechnique SHP_RenderPoints2D;
        public static EffectTechnique SHP_RenderPoints3D;
        public static EffectTechnique SHP_RenderPoints2DT;
        public static EffectTechnique SHP_RenderPoints3DT;
        public static EffectTechnique SHP_RenderPoints3DT_RHI;
        public static EffectTechnique SHP_RenderPoints3DTFlash;
        public static EffectTechnique SHP_RenderPoints3DTFlash_RHI;
        public static EffectTechnique SHP_RenderLines;
        public static EffectTechnique SHP_RenderLinesStyled;
        public static EffectTechnique SHP_RenderLinesStyledID;
        public static EffectTechnique SHP_RenderLines2DT;
        public static EffectTechnique SHP_RenderLines2DT_Winsond;
        public static EffectTechnique SHP_RenderFill;
        public static EffectTechnique SHP_RenderFill2DT;
        public static EffectTechnique SHP_RenderPointsCartesian;
        public static EffectTechnique SHP_RenderPointsCartesianTemporal;
        public static EffectTechnique SHP_RenderLinesCartesian;
        public static EffectTechnique SHP_RenderFillCartesian;

        // Uniform Variables
        public static EffectScalarVariable SHP_DPIScale;
        public static EffectScalarVariable SHP_TextureWidth;
        public static EffectScalarVariable SHP_TextureHeight;
        public static EffectScalarVariable SHP_GeographicScale;
        public static EffectScalarVariable SHP_XHalfLineWidth;
        public static EffectScalarVariable SHP_YHalfLineWidth;
        public static EffectScalarVariable SHP_SelectedIndex;
        public static EffectScalarVariable SHP_CurrentTime;
        public static EffectScalarVariable SHP_TemporalFilterMode;
        public static EffectScalarVariable SHP_A;
        public static EffectScalarVariable SHP_R;
        public static EffectScalarVariable SHP_G;
        public static EffectScalarVariable SHP_B;
        public static EffectScalarVariable SHP_DisableMembership;
        public static EffectScalarVariable SHP_FilterVisibility;
        public static EffectResourceVariable SHP_Visibility;
        public static EffectResourceVariable SHP_Membership;
        public static EffectResourceVariable SHP_StyleData;
        /// <summary>
        /// The names InverseCanvasHalfWidth, InverseCanvasHalfHeight and DrawDepth are also fetched
        /// from the text and data effects. Each effect keeps its own copy, so a value set here does
        /// not reach text or data drawing.
        /// </summary>
        public static EffectScalarVariable SHP_InverseCanvasHalfWidth, SHP_InverseCanvasHalfHeight, SHP_DrawDepth;
        /// <summary>
        /// SetProjectionUniforms writes these along with the identically named TXT_ and DAT_
        /// handles, so all three effects receive the same projection.
        /// </summary>
        public static EffectScalarVariable SHP_SP0, SHP_SP1, SHP_RLon, SHP_p0, SHP_F, SHP_n;
        /// <summary>
        /// Created in CompileEffects from SHP_Effect with the name "GIS". SetProjectionUniforms
        /// writes it with the same value it gives TXT_Local and DAT_Local.
        /// </summary>
        public static LocalProjectionVars SHP_Local;
        /// <summary>
        /// Fetched from the GIS effect in CompileEffects right after the other shape-effect
        /// scalars.
        /// </summary>
        public static EffectScalarVariable SHP_RHIRadarLat, SHP_RHIRadarLon, SHP_RHIRadarAzi, SHP_RHIRange, SHP_RHITolerance;

        // Cartesian Variables
        public static EffectScalarVariable SHP_CenterX;
        /// <summary>
        /// Fetched from the GIS effect under the cartesian heading. The data effect has its own
        /// CenterX and CenterY, held in DAT_CenterX and DAT_CenterY.
        /// </summary>
        public static EffectScalarVariable SHP_CenterY;
        #endregion

        #region Text Options

        // Stream Out Buffer
        public static Buffer TXT_StreamBuffer;

        // Render context
        public static Effect TXT_Effect;

        // Input Layouts
        public static InputLayout TXT_GeographicalInputLayout;
        /// <summary>
        /// Matches a 40-byte text vertex: the 32-byte geographical glyph vertex plus unsigned
        /// UNIXTIME at 32 and DURATION at 36.
        /// </summary>
        public static InputLayout TXT_GeographicalTemporalInputLayout;
        /// <summary>
        /// Uses the same offsets as the geographical glyph layout. The only difference is a float2
        /// ORIGIN in place of the integer LATLON pair.
        /// </summary>
        public static InputLayout TXT_StaticInputLayout;
        /// <summary>
        /// Matches a 48-byte rectangle vertex: four float2 values (ORIGIN, OFFSET, RECTSZ, SZOFST)
        /// at 0, 8, 16 and 24, then a float4 RCOLOR at 32.
        /// </summary>
        public static InputLayout TXT_StaticRectInputLayout;
        /// <summary>
        /// Matches a 64-byte ellipse record. The first ten elements of the 4D polygon layout reuse
        /// these exact offsets.
        /// </summary>
        public static InputLayout TXT_GeographicalEllipseInputLayout;
        /// <summary>
        /// Two float4 values, POSITION and COLOR, make 32 bytes. That is the same as the element
        /// stride given to TXT_StreamBuffer.
        /// </summary>
        public static InputLayout TXT_LinePrimitiveInputLayout;
        /// <summary>
        /// A single R32G32_SInt position, the same 8 bytes that GenerateTestBuffers writes for each
        /// tick vertex.
        /// </summary>
        public static InputLayout TXT_TickLayout;

        // Techniques
        public static EffectTechnique TXT_RenderStaticText;
        public static EffectTechnique TXT_RenderStaticRect;
        public static EffectTechnique TXT_RenderGeographicalText;
        public static EffectTechnique TXT_RenderGeographicalTextTemporal;
        public static EffectTechnique TXT_RenderGeographicalTextDots;
        public static EffectTechnique TXT_RenderGeographicalEllipseSB;
        public static EffectTechnique TXT_RenderGeographicalEllipseFill;
        public static EffectTechnique TXT_ExpandLinePrimitives;
        public static EffectTechnique TXT_RenderTicks;

        // Uniform Variables
        public static EffectTechnique TXT_RenderGeographicalPolygon4DFill;
        /// <summary>
        /// Stays null unless the 4D block in CompileEffects got as far as building the layout.
        /// </summary>
        public static InputLayout TXT_GeographicalPolygon4DInputLayout;
        /// <summary>
        /// ResetPolygon4DVariables resets these five scalars. The two override vectors below are
        /// not touched by it.
        /// </summary>
        public static EffectScalarVariable TXT_PolyTemporalFilterMode;
        public static EffectScalarVariable TXT_PolyInvertColors;
        public static EffectScalarVariable TXT_PolyFillScale;
        public static EffectScalarVariable TXT_PolyBorderScale;
        public static EffectScalarVariable TXT_PolyOverrideColors;
        public static EffectVectorVariable TXT_PolyOverrideFill;
        public static EffectVectorVariable TXT_PolyOverrideBorder;

        public static EffectVectorVariable TXT_FillColor;
        public static EffectVectorVariable TXT_BorderColor;
        public static EffectScalarVariable TXT_EdgeThreshold;
        public static EffectScalarVariable TXT_OutsideBorder;
        public static EffectScalarVariable TXT_PtScaleX, TXT_PtScaleY, TXT_DotSizeX, TXT_DotSizeY;
        public static EffectScalarVariable TXT_FilterVisibility;
        /// <summary>
        /// These resource variables bind shader resource views, not scalars. The view set through
        /// one of them stays bound in the text effect until it is set again.
        /// </summary>
        public static EffectResourceVariable TXT_Visibility, TXT_VertexOffsets, TXT_TextureCoordinates, TXT_SDFData;
        public static EffectScalarVariable TXT_RestrictOriginX, TXT_RestrictOriginY, TXT_MinX, TXT_MinY, TXT_MaxX, TXT_MaxY;
        public static EffectScalarVariable TXT_TickSpacing, TXT_TickSize, TXT_TickWeight;
        public static EffectVectorVariable TXT_TickColor;
        public static EffectScalarVariable TXT_LineWeight;
        public static EffectScalarVariable TXT_MetersPerPoint, TXT_CurrentTime, TXT_ReductionDivisor;
        public static EffectScalarVariable TXT_InverseCanvasHalfWidth, TXT_InverseCanvasHalfHeight, TXT_DrawDepth;
        public static EffectScalarVariable TXT_SP0, TXT_SP1, TXT_RLon, TXT_p0, TXT_F, TXT_n;
        public static LocalProjectionVars TXT_Local;

        #endregion

        #region Data Options

        // Render Context
        public static Effect DAT_Effect;

        // Input Layout
        public static InputLayout DAT_InputLayout;
        public static InputLayout DAT_InputLayout_Textured;
        /// <summary>
        /// Built from pass 0 of RenderPaletteLegend. It uses the same five-element, 48-byte
        /// rectangle vertex as TXT_StaticRectInputLayout.
        /// </summary>
        public static InputLayout DAT_RectInputLayout;

        // Techniques
        public static EffectTechnique DAT_RenderPaletteLegend;
        public static EffectTechnique DAT_RenderPaletteLegendBackground;
        public static EffectTechnique DAT_RenderGeographicalMeshPalette;
        public static EffectTechnique DAT_RenderGeographicalHexagonalMeshPalette;
        public static EffectTechnique DAT_RenderCartesianMeshPalette;
        public static EffectTechnique DAT_RenderCartesianMeshRGB;
        public static EffectTechnique DAT_RenderGeographicalMeshRGB;
        public static EffectTechnique DAT_RenderGeographicalMeshRG;
        public static EffectTechnique DAT_RenderGeographicalMeshPalette_Textured;
        public static EffectTechnique DAT_RenderGeographicalMeshRGB_Textured;
        public static EffectTechnique DAT_RenderGeographicalMeshRGBV_Textured;

        // Uniform Variables
        public static EffectScalarVariable DAT_FilterActive, DAT_FilterValue, DAT_FilterComparison;
        public static EffectScalarVariable DAT_UserScaler, DAT_UserOffset, DAT_MosaicRestrict, DAT_SweepRestrict, DAT_SweepMaxGates;
        public static EffectScalarVariable DAT_NoData, DAT_RF, DAT_TextureGates, DAT_TextureRays, DAT_Smooth, DAT_RotatesClockwise;
        public static EffectScalarVariable DAT_Nyquist, DAT_Scaler, DAT_Offset, DAT_nSteps;
        public static EffectScalarVariable DAT_PtScaleX, DAT_PtScaleY;
        public static EffectScalarVariable DAT_CenterX, DAT_CenterY;
        public static EffectResourceVariable DAT_filterData, DAT_valueData, DAT_PrevAdjacency, DAT_NextAdjacency, DAT_ColorSteps;
        public static EffectScalarVariable DAT_EnableRGB;
        /// <summary>
        /// DAT_MosaicMaxGates is bound to the effect variable named "MosaicMaxRange", as fetched in
        /// CompileEffects.
        /// </summary>
        public static EffectResourceVariable DAT_RData, DAT_GData, DAT_BData, DAT_MosaicMaxGates;
        public static EffectScalarVariable DAT_InverseCanvasHalfWidth, DAT_InverseCanvasHalfHeight, DAT_DrawDepth;
        public static EffectScalarVariable DAT_XHalfLineWidth, DAT_YHalfLineWidth;
        public static EffectScalarVariable DAT_SP0, DAT_SP1, DAT_RLon, DAT_p0, DAT_F, DAT_n;
        public static LocalProjectionVars DAT_Local;

        #endregion

        #region Plotting Options

        // Render Context
        public static Effect PLT_Effect;

        // Input Layout
        public static InputLayout PLT_PulseInputLayout;
        /// <summary>
        /// The solar vertex has the same 16-byte size as the pulse vertex, with a float AZIM at
        /// offset 8 in place of the integer SAMP.
        /// </summary>
        public static InputLayout PLT_SolarInputLayout;

        // Techniques
        public static EffectTechnique PLT_RenderLinesOscilloscope;
        public static EffectTechnique PLT_RenderLinesSolar;

        // Uniform Variables
        public static EffectScalarVariable PLT_MinMag;
        public static EffectScalarVariable PLT_MaxMag;
        public static EffectScalarVariable PLT_Samples;
        public static EffectScalarVariable PLT_BurstCount;
        public static EffectScalarVariable PLT_LatestBurst0, PLT_LatestBurst1, PLT_FirstBurst;
        public static EffectScalarVariable PLT_AzCenter, PLT_HalfAzWindow, PLT_DetectionThreshold;

        // CPU Storage
        public static List<uint> LMAFlashTimes;
        #endregion

        #region Support Context

        /// <summary>
        /// Written once in GenerateTestBuffers and kept after the GPU buffer has been created from
        /// it.
        /// </summary>
        public static DataStream BOU_Stream;
        public static InputLayout BOU_Layout;
        public static Buffer BOU_Vertices;

        /// <summary>
        /// BOU_VertexCount times BOU_VertexSize sets the size of the boundary stream: 1 × 12 = 12
        /// bytes, one LATLON-plus-ID vertex.
        /// </summary>
        public static int BOU_VertexCount = 1;
        public static int BOU_VertexSize = 12;

        public static DataStream TIX_Stream;
        public static Buffer TIX_Vertices;
        /// <summary>
        /// Stays 0 until GenerateTestBuffers sets it to the number of vertices in TIX_Vertices
        /// (10201 with the reach used there).
        /// </summary>
        public static int TickCount = 0;

        public static DataStream SCL_Stream;
        public static Buffer SCL_Vertices;

        // Placenames
        public static PlaceLabelGeometry BOU_Label;

        /// <summary>
        /// This is a const, so its value is compiled into every caller. SetProjectionUniforms
        /// multiplies a reference longitude in degrees by it and truncates the result to an int.
        /// </summary>
        public const double LON_SCALE = 11930464.711111111;
        /// <summary>
        /// Exactly twice LON_SCALE.
        /// </summary>
        public const double LAT_SCALE = 23860929.422222222;
        #endregion

        #region Management Functions

        /// <summary>
        /// Writes zero to the mode and to the invert and override flags, and one to both scales.
        /// These are the values CompileEffects leaves after building the 4D layout. Effect
        /// variables keep their last value between draws, so this undoes per-draw changes. The
        /// handles are assigned only inside the 4D block, so they can still be null when
        /// Polygon4DAvailable is false.
        /// </summary>
        public static void ResetPolygon4DVariables()
        {
            TXT_PolyTemporalFilterMode.Set(0f);
            TXT_PolyInvertColors.Set(0f);
            TXT_PolyFillScale.Set(1f);
            TXT_PolyBorderScale.Set(1f);
            TXT_PolyOverrideColors.Set(0f);
        }

        public static void LoadAssets()
        {
            // The folder string is joined directly to the relative path. The "Executable" entry
            // must therefore end with a path separator for the font file to be found.
            OpenSans = new VectorFont(ApplicationData.Folders["Executable"] + "Resources\\OpenSans.bin");
        }

        public static void Initialize(Device gpu)
        {
            // Stored before anything else, because every step below creates GPU objects through
            // Renderer.device.
            Renderer.device = gpu;

            // Replaced with a new empty dictionary on each call, so any geometry cached from an
            // earlier Initialize is dropped.
            Renderer.MRMSGeometry = new Dictionary<string, MeshDatasetGeometry>();

            // CompileEffects catches its own failures block by block, so only an exception that
            // escapes one of these three steps reaches the catch below. Any such exception also
            // skips the later steps.
            try
            {
                CompileEffects();
                // Must come after CompileEffects because it builds BOU_Layout from pass 0 of
                // SHP_RenderPoints2D.
                GenerateTestBuffers();
                GenerateLegendBG();
            }
            catch (Exception)
            {
                // System.Windows.MessageBox blocks until the user dismisses it. Initialize then
                // returns normally, and the device stays stored.
                MessageBox.Show("An error occurred when initializing the renderer. Either SlimDX is not installed or this computer's graphics hardware does not support guru2.");
            }
        }

        public static void RerenderAll()
        {
            for (int i = 0; i < RenderSurfaces.Count; i++)
            {
                // Calls Rerender on the control of each registered surface, in list order.
                RenderSurfaces[i].control.Rerender();
            }
        }

        public static void ForceRerenderAll()
        {
            for (int i = 0; i < RenderSurfaces.Count; i++)
            {
                // Same walk as RerenderAll but calls ForceRerender on each control.
                RenderSurfaces[i].control.ForceRerender();
            }
        }

        /// <summary>
        /// Builds four effects in turn: GIS shapes, text, data and plotting. For each, it first
        /// tries to compile bundled .fx source and write the bytecode to the Root folder. If that
        /// yields nothing, it loads precompiled bytecode from an embedded resource. It then fetches
        /// techniques and variables by name and builds input layouts. Failures are printed and
        /// swallowed per block, so one effect failing leaves the later ones to load.
        /// </summary>
        static void CompileEffects()
        {
            // Recompile on startup only when the shader SOURCE was bundled (release). In a
            // development build there is no .fx embedded, so the precompiled GIS.fx is loaded
            // as-is and the staged output is never touched.
            ShaderBytecode GIS = null;
            // A null result means the source is not embedded, which selects the precompiled path
            // below.
            string shpSource = Program.GetResourceFileText("GURU2.Rendering.Shaders.SHPShader.fx");

            if (shpSource == null)
            {
                // When DEVMODE is off, a missing source prints nothing and falls straight through
                // to the embedded GIS.fx.
                if (App.DEVMODE)
                    Program.Print(Color.LawnGreen, "D3D", "SHPShader.fx is not embedded; using precompiled GIS.fx.");
            }
            else
            {
                try
                {
                    // Include directives are expanded by ShaderIncludes.Resolve before compiling
                    // with the fx_5_0 effect profile. GIS is assigned before the file write, so a
                    // write failure after a good compile still leaves the compiled bytecode in use
                    // below.
                    GIS = ShaderBytecode.Compile(ShaderIncludes.Resolve(shpSource), null, "fx_5_0", ShaderFlags.None, EffectFlags.None);
                    // The bytecode is copied into a memory stream sized to its length and rewound
                    // to position 0. Without the rewind, the copy to the file would write nothing.
                    MemoryStream m = new MemoryStream((int)GIS.Data.Length);
                    GIS.Data.CopyTo(m);
                    m.Position = 0;

                    // FileMode.Create overwrites any GIS.fx already in the Root folder. The effect
                    // below is built from GIS in memory, not read back from this file.
                    FileStream f = new FileStream(ApplicationData.Folders["Root"] + "GIS.fx", FileMode.Create);
                    m.CopyTo(f);
                    m.Close();
                    f.Close();

                    Program.Print(Color.LawnGreen, "D3D", "GIS shader compiled from code.");
                }
                catch (Exception E)
                {
                    // The failure is only printed. GIS stays null if compilation itself failed, so
                    // the embedded bytecode is used instead.
                    Program.Print(Color.Red, "D3D", E.Message + "\n" + E.StackTrace);
                }
            }

            // compile effects from resources
            try
            {
                if (GIS == null)
                {
                    // The embedded bytes are wrapped in a readable, non-writable DataStream for
                    // ShaderBytecode.
                    GIS = new ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.GIS.fx"), true, false));
                }

                // Any exception from here to the end of the block stops the remaining lookups. The
                // handles after the failing line stay null, and the exception is printed instead
                // of reaching Initialize.
                SHP_Effect = new Effect(Renderer.device, GIS);
                // Technique names must match the names declared in the effect.
                Renderer.SHP_RenderPoints2D = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints2D");
                Renderer.SHP_RenderPoints3D = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints3D");
                Renderer.SHP_RenderPoints2DT = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints2DT");
                Renderer.SHP_RenderPoints3DT = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints3DT");
                Renderer.SHP_RenderPoints3DT_RHI = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints3DT_RHI");
                Renderer.SHP_RenderPoints3DTFlash = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints3DTFlash");
                Renderer.SHP_RenderPoints3DTFlash_RHI = Renderer.SHP_Effect.GetTechniqueByName("RenderPoints3DTFlash_RHI");
                Renderer.SHP_RenderLines = Renderer.SHP_Effect.GetTechniqueByName("RenderLines");
                Renderer.SHP_RenderLinesStyled = Renderer.SHP_Effect.GetTechniqueByName("RenderLinesStyled");
                Renderer.SHP_RenderLinesStyledID = Renderer.SHP_Effect.GetTechniqueByName("RenderLinesStyledID");
                Renderer.SHP_RenderLines2DT = Renderer.SHP_Effect.GetTechniqueByName("RenderLines2DT");
                Renderer.SHP_RenderLines2DT_Winsond = Renderer.SHP_Effect.GetTechniqueByName("RenderLines2DT_Winsond");
                Renderer.SHP_RenderFill = Renderer.SHP_Effect.GetTechniqueByName("RenderFill");
                Renderer.SHP_RenderFill2DT = Renderer.SHP_Effect.GetTechniqueByName("RenderFill2DT");

                // Each GetVariableByName(...).AsScalar() handle writes into this effect's own
                // variable. Values set through it persist until they are set again.
                Renderer.SHP_InverseCanvasHalfWidth = Renderer.SHP_Effect.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                Renderer.SHP_InverseCanvasHalfHeight = Renderer.SHP_Effect.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                Renderer.SHP_DrawDepth = Renderer.SHP_Effect.GetVariableByName("DrawDepth").AsScalar();
                Renderer.SHP_XHalfLineWidth = Renderer.SHP_Effect.GetVariableByName("XHalfLineWidth").AsScalar();
                Renderer.SHP_YHalfLineWidth = Renderer.SHP_Effect.GetVariableByName("YHalfLineWidth").AsScalar();
                Renderer.SHP_SP0 = Renderer.SHP_Effect.GetVariableByName("SP0").AsScalar();
                Renderer.SHP_SP1 = Renderer.SHP_Effect.GetVariableByName("SP1").AsScalar();
                Renderer.SHP_RLon = Renderer.SHP_Effect.GetVariableByName("RLon").AsScalar();
                Renderer.SHP_p0 = Renderer.SHP_Effect.GetVariableByName("p0").AsScalar();
                Renderer.SHP_F = Renderer.SHP_Effect.GetVariableByName("F").AsScalar();
                Renderer.SHP_n = Renderer.SHP_Effect.GetVariableByName("n").AsScalar();
                // LocalProjectionVars is built over the shape effect with the name "GIS" and
                // filled later by SetProjectionUniforms.
                Renderer.SHP_Local = new LocalProjectionVars(Renderer.SHP_Effect, "GIS");
                Renderer.SHP_A = Renderer.SHP_Effect.GetVariableByName("A").AsScalar();
                Renderer.SHP_R = Renderer.SHP_Effect.GetVariableByName("R").AsScalar();
                Renderer.SHP_G = Renderer.SHP_Effect.GetVariableByName("G").AsScalar();
                Renderer.SHP_B = Renderer.SHP_Effect.GetVariableByName("B").AsScalar();
                Renderer.SHP_SelectedIndex = Renderer.SHP_Effect.GetVariableByName("SelectedIndex").AsScalar();
                Renderer.SHP_CurrentTime = Renderer.SHP_Effect.GetVariableByName("CurrentTime").AsScalar();
                Renderer.SHP_TemporalFilterMode = Renderer.SHP_Effect.GetVariableByName("TemporalFilterMode").AsScalar();
                Renderer.SHP_DisableMembership = Renderer.SHP_Effect.GetVariableByName("DisableMembership").AsScalar();
                Renderer.SHP_FilterVisibility = Renderer.SHP_Effect.GetVariableByName("FilterVisibility").AsScalar();
                Renderer.SHP_DPIScale = Renderer.SHP_Effect.GetVariableByName("DPIScale").AsScalar();
                Renderer.SHP_TextureWidth = Renderer.SHP_Effect.GetVariableByName("TextureWidth").AsScalar();
                Renderer.SHP_TextureHeight = Renderer.SHP_Effect.GetVariableByName("TextureHeight").AsScalar();
                Renderer.SHP_GeographicScale = Renderer.SHP_Effect.GetVariableByName("GeographicScale").AsScalar();
                Renderer.SHP_Visibility = Renderer.SHP_Effect.GetVariableByName("Visibility").AsResource();
                Renderer.SHP_Membership = Renderer.SHP_Effect.GetVariableByName("Membership").AsResource();
                Renderer.SHP_StyleData = Renderer.SHP_Effect.GetVariableByName("StyleData").AsResource();
                // These five RHI scalars are fetched from the same GIS effect as the techniques
                // with the _RHI suffix above.
                SHP_RHIRadarLat = SHP_Effect.GetVariableByName("RHIRadarLat").AsScalar();
                SHP_RHIRadarLon = SHP_Effect.GetVariableByName("RHIRadarLon").AsScalar();
                SHP_RHIRadarAzi = SHP_Effect.GetVariableByName("RHIRadarAzi").AsScalar();
                SHP_RHIRange = SHP_Effect.GetVariableByName("RHIRange").AsScalar();
                SHP_RHITolerance = SHP_Effect.GetVariableByName("RHITolerance").AsScalar();

                // cartesian variables
                Renderer.SHP_CenterX = Renderer.SHP_Effect.GetVariableByName("CenterX").AsScalar();
                Renderer.SHP_CenterY = Renderer.SHP_Effect.GetVariableByName("CenterY").AsScalar();

                // REQUIRED! for each polygon, package the ID from the buffer into the position vector
                InputElement[] shapeElements = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 8, 0)
                };

                // shapeElements (above) and this styled variant share the LATLON pair of signed
                // ints at offset 0 and the unsigned ID at offset 8. Vertex data written for these
                // layouts must use those byte offsets.
                InputElement[] shapeElementsStyled = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 8, 0),
                    new InputElement("STYLE", 0, SlimDX.DXGI.Format.R8_UInt, 12, 0)
                };

                InputElement[] shapeElements3D = new[]
                {
                    new InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32_Float, 0, 0),
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 8, 0)
                };

                // Integer time fields follow the ID: UNIXTIME at 12 and DURATION at 16, both
                // signed here. The text layouts declare these same two fields as unsigned.
                InputElement[] shapeElementsTemporal = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 8, 0),
                    new InputElement("UNIXTIME", 0, SlimDX.DXGI.Format.R32_SInt, 12, 0),
                    new InputElement("DURATION", 0, SlimDX.DXGI.Format.R32_SInt, 16, 0)
                };

                // In the 3D temporal record the float ALTITUDE sits between the position and the
                // ID. Every later field therefore moves four bytes: ID at 12, UNIXTIME at 16,
                // DURATION at 20.
                InputElement[] shapeElements3DTemporal = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("ALTITUDE", 0, SlimDX.DXGI.Format.R32_Float, 8, 0),
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 12, 0),
                    new InputElement("UNIXTIME", 0, SlimDX.DXGI.Format.R32_SInt, 16, 0),
                    new InputElement("DURATION", 0, SlimDX.DXGI.Format.R32_SInt, 20, 0)
                };

                // Same first 24 bytes as the 3D temporal record, plus SUBID at 24 and float
                // SUBTIME at 28.
                InputElement[] shapeElements3DTemporalFlash = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("ALTITUDE", 0, SlimDX.DXGI.Format.R32_Float, 8, 0),
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 12, 0),
                    new InputElement("UNIXTIME", 0, SlimDX.DXGI.Format.R32_SInt, 16, 0),
                    new InputElement("DURATION", 0, SlimDX.DXGI.Format.R32_SInt, 20, 0),
                    new InputElement("SUBID", 0, SlimDX.DXGI.Format.R32_UInt, 24, 0),
                    new InputElement("SUBTIME", 0, SlimDX.DXGI.Format.R32_Float, 28, 0)
                };

                // An input layout is checked against the vertex shader input signature of the pass
                // it is built from. Each layout here takes pass 0 of one technique, and other
                // techniques drawn with the same layout need matching vertex inputs.
                var initialPass = Renderer.SHP_RenderLines.GetPassByIndex(0).Description;
                Renderer.SHP_InputLayout = new InputLayout(Renderer.device, initialPass.Signature, shapeElements);

                var stylePass = Renderer.SHP_RenderLinesStyled.GetPassByIndex(0).Description;
                Renderer.SHP_InputLayoutStyled = new InputLayout(Renderer.device, stylePass.Signature, shapeElementsStyled);

                var temporalPass = Renderer.SHP_RenderPoints2DT.GetPassByIndex(0).Description;
                Renderer.SHP_InputLayoutTemporal = new InputLayout(Renderer.device, temporalPass.Signature, shapeElementsTemporal);

                var shpTempPass = Renderer.SHP_RenderPoints3DT.GetPassByIndex(0).Description;
                Renderer.SHP_InputLayout3DTemporal = new InputLayout(Renderer.device, shpTempPass.Signature, shapeElements3DTemporal);

                var shpTempPass3D = Renderer.SHP_RenderPoints3DTFlash.GetPassByIndex(0).Description;
                Renderer.SHP_InputLayout3DTemporalFlash = new InputLayout(Renderer.device, shpTempPass3D.Signature, shapeElements3DTemporalFlash);

            }
            catch (Exception e)
            {
                Program.Print(Color.Red, "D3D", e.Message + "\n" + e.StackTrace);
            }

            // compile text effects
            ShaderBytecode TXT = null;

            // Unlike the GIS source, the text source goes through ShaderIncludes.Resolve before
            // the null test below.
            string txtSource = ShaderIncludes.Resolve(Program.GetResourceFileText("GURU2.Rendering.Shaders.TXTShader.fx"));

            if (txtSource == null)
            {
                // Dev build: Text.fx is already staged in the folder, so there is nothing to do.
                // Mirrors the GIS.fx skip just above.
                if (App.DEVMODE)
                    Program.Print(Color.LawnGreen, "D3D", "TXTShader.fx is not embedded; using precompiled Text.fx.");
            }
            else
            {
            // Same compile-then-write pattern as GIS. TXT is assigned before the write, so a write
            // failure still leaves the compiled bytecode in use.
            try
            {
                TXT = ShaderBytecode.Compile(txtSource, null, "fx_5_0", ShaderFlags.None, EffectFlags.None);
                MemoryStream m = new MemoryStream((int)TXT.Data.Length);
                TXT.Data.CopyTo(m);
                m.Position = 0;

                // FileMode.Create overwrites any Text.fx already in the Root folder.
                FileStream f = new FileStream(ApplicationData.Folders["Root"] + "Text.fx", FileMode.Create);
                m.CopyTo(f);
                m.Close();
                f.Close();

                Program.Print(Color.LawnGreen, "D3D", "Text shader compiled from code.");
            }
            catch (Exception g)
            {
                Program.Print(Color.Red, "D3D", "Text shader did not compile; using precompiled Text.fx instead.\n" + g.Message);
            }
            }

            try
            {
                // TXT stays null only when no source was embedded or compilation failed. In those
                // cases the embedded Text.fx bytecode is used.
                if (TXT == null)
                {
                    TXT = new ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Text.fx"), true, false));
                }

                TXT_Effect = new Effect(Renderer.device, TXT);
                // A 10,000,000-byte buffer bound for stream output with a 32-byte element stride,
                // which gives 312,500 elements. It is created after TXT_Effect and before the
                // technique lookups, so an effect failure leaves it null too.
                Renderer.TXT_StreamBuffer = new Buffer(device, 10000000, ResourceUsage.Default, BindFlags.StreamOutput, CpuAccessFlags.None, ResourceOptionFlags.None, 32);

                Renderer.TXT_RenderStaticText = Renderer.TXT_Effect.GetTechniqueByName("RenderStaticText");
                Renderer.TXT_RenderStaticRect = Renderer.TXT_Effect.GetTechniqueByName("RenderStaticRect");
                Renderer.TXT_RenderGeographicalText = Renderer.TXT_Effect.GetTechniqueByName("RenderGeographicalText");
                Renderer.TXT_RenderGeographicalTextTemporal = Renderer.TXT_Effect.GetTechniqueByName("RenderGeographicalTextTemporal");
                Renderer.TXT_RenderGeographicalTextDots = Renderer.TXT_Effect.GetTechniqueByName("RenderGeographicalTextDots");
                Renderer.TXT_RenderGeographicalEllipseSB = Renderer.TXT_Effect.GetTechniqueByName("RenderGeographicalEllipseSB");
                // The field is named TXT_ExpandLinePrimitives, but the technique it fetches is
                // "ExpandStreamBufferLines".
                Renderer.TXT_ExpandLinePrimitives = Renderer.TXT_Effect.GetTechniqueByName("ExpandStreamBufferLines");
                Renderer.TXT_RenderGeographicalEllipseFill = Renderer.TXT_Effect.GetTechniqueByName("RenderGeographicalEllipseFill");
                Renderer.TXT_RenderTicks = Renderer.TXT_Effect.GetTechniqueByName("RenderTicks");

                Renderer.TXT_InverseCanvasHalfWidth = Renderer.TXT_Effect.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                Renderer.TXT_InverseCanvasHalfHeight = Renderer.TXT_Effect.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                Renderer.TXT_DrawDepth = Renderer.TXT_Effect.GetVariableByName("DrawDepth").AsScalar();
                Renderer.TXT_SP0 = Renderer.TXT_Effect.GetVariableByName("SP0").AsScalar();
                Renderer.TXT_SP1 = Renderer.TXT_Effect.GetVariableByName("SP1").AsScalar();
                Renderer.TXT_RLon = Renderer.TXT_Effect.GetVariableByName("RLon").AsScalar();
                Renderer.TXT_p0 = Renderer.TXT_Effect.GetVariableByName("p0").AsScalar();
                Renderer.TXT_F = Renderer.TXT_Effect.GetVariableByName("F").AsScalar();
                Renderer.TXT_n = Renderer.TXT_Effect.GetVariableByName("n").AsScalar();
                // Same construction as SHP_Local, but over the text effect.
                Renderer.TXT_Local = new LocalProjectionVars(Renderer.TXT_Effect, "GIS");
                Renderer.TXT_FillColor = Renderer.TXT_Effect.GetVariableByName("FillColor").AsVector();
                Renderer.TXT_BorderColor = Renderer.TXT_Effect.GetVariableByName("BorderColor").AsVector();
                Renderer.TXT_EdgeThreshold = Renderer.TXT_Effect.GetVariableByName("EdgeThreshold").AsScalar();
                Renderer.TXT_OutsideBorder = Renderer.TXT_Effect.GetVariableByName("OutsideBorder").AsScalar();
                Renderer.TXT_PtScaleX = Renderer.TXT_Effect.GetVariableByName("PtScaleX").AsScalar();
                Renderer.TXT_PtScaleY = Renderer.TXT_Effect.GetVariableByName("PtScaleY").AsScalar();
                Renderer.TXT_DotSizeX = Renderer.TXT_Effect.GetVariableByName("DotSizeX").AsScalar();
                Renderer.TXT_DotSizeY = Renderer.TXT_Effect.GetVariableByName("DotSizeY").AsScalar();
                Renderer.TXT_FilterVisibility = Renderer.TXT_Effect.GetVariableByName("FilterVisibility").AsScalar();
                Renderer.TXT_Visibility = Renderer.TXT_Effect.GetVariableByName("Visibility").AsResource();
                Renderer.TXT_VertexOffsets = Renderer.TXT_Effect.GetVariableByName("VertexOffsets").AsResource();
                Renderer.TXT_TextureCoordinates = Renderer.TXT_Effect.GetVariableByName("TextureCoordinates").AsResource();
                Renderer.TXT_SDFData = Renderer.TXT_Effect.GetVariableByName("SDFData").AsResource();
                Renderer.TXT_RestrictOriginX = Renderer.TXT_Effect.GetVariableByName("RestrictOriginX").AsScalar();
                Renderer.TXT_RestrictOriginY = Renderer.TXT_Effect.GetVariableByName("RestrictOriginY").AsScalar();
                Renderer.TXT_MinX = Renderer.TXT_Effect.GetVariableByName("MinX").AsScalar();
                Renderer.TXT_MinY = Renderer.TXT_Effect.GetVariableByName("MinY").AsScalar();
                Renderer.TXT_MaxX = Renderer.TXT_Effect.GetVariableByName("MaxX").AsScalar();
                Renderer.TXT_MaxY = Renderer.TXT_Effect.GetVariableByName("MaxY").AsScalar();
                Renderer.TXT_CurrentTime = Renderer.TXT_Effect.GetVariableByName("CurrentTime").AsScalar();
                Renderer.TXT_ReductionDivisor = Renderer.TXT_Effect.GetVariableByName("ReductionDivisor").AsScalar();
                Renderer.TXT_TickSpacing = Renderer.TXT_Effect.GetVariableByName("TickSpacing").AsScalar();
                Renderer.TXT_TickSize = Renderer.TXT_Effect.GetVariableByName("TickSize").AsScalar();
                Renderer.TXT_TickWeight = Renderer.TXT_Effect.GetVariableByName("TickWeight").AsScalar();
                Renderer.TXT_TickColor = Renderer.TXT_Effect.GetVariableByName("TickColor").AsVector();
                TXT_LineWeight = Renderer.TXT_Effect.GetVariableByName("LineWeight").AsScalar();
                // The last variable handle in the block. An exception in any lookup above it
                // leaves the remaining handles null and skips every layout below.
                Renderer.TXT_MetersPerPoint = TXT_Effect.GetVariableByName("MetersPerPoint").AsScalar();

                // configure input layouts so the geometry is packaged properly
                InputElement[] textGeographicalElements = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("OFFSET", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0),
                    new InputElement("SCALER", 0, SlimDX.DXGI.Format.R16_SInt, 16, 0),
                    new InputElement("STRPOS", 0, SlimDX.DXGI.Format.R16_SInt, 18, 0),
                    new InputElement("CHARID", 0, SlimDX.DXGI.Format.R32_SInt, 20, 0),
                    new InputElement("ROTATE", 0, SlimDX.DXGI.Format.R32_Float, 24, 0),
                    new InputElement("LBLIDX", 0, SlimDX.DXGI.Format.R32_SInt, 28, 0)
                };

                // Both glyph layouts (this one and the geographical one above it) use a 32-byte
                // core. LATLON ints sit at 0, float2 OFFSET at 8, two 16-bit SCALER and STRPOS
                // values at 16 and 18, CHARID at 20, float ROTATE at 24 and LBLIDX at 28. This
                // temporal form appends unsigned UNIXTIME at 32 and DURATION at 36.
                InputElement[] textGeographicalElementsT = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("OFFSET", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0),
                    new InputElement("SCALER", 0, SlimDX.DXGI.Format.R16_SInt, 16, 0),
                    new InputElement("STRPOS", 0, SlimDX.DXGI.Format.R16_SInt, 18, 0),
                    new InputElement("CHARID", 0, SlimDX.DXGI.Format.R32_SInt, 20, 0),
                    new InputElement("ROTATE", 0, SlimDX.DXGI.Format.R32_Float, 24, 0),
                    new InputElement("LBLIDX", 0, SlimDX.DXGI.Format.R32_SInt, 28, 0),
                    new InputElement("UNIXTIME", 0, SlimDX.DXGI.Format.R32_UInt, 32, 0),
                    new InputElement("DURATION", 0, SlimDX.DXGI.Format.R32_UInt, 36, 0)
                };

                // Same offsets as the geographical glyph layout, with a float2 ORIGIN replacing
                // the integer LATLON pair.
                InputElement[] textStaticElements = new[]
                {
                    new InputElement("ORIGIN", 0, SlimDX.DXGI.Format.R32G32_Float, 0, 0), // x,y
                    new InputElement("OFFSET", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0), // x,y
                    new InputElement("SCALER", 0, SlimDX.DXGI.Format.R16_SInt, 16, 0), // scale
                    new InputElement("STRPOS", 0, SlimDX.DXGI.Format.R16_SInt, 18, 0), // position
                    new InputElement("CHARID", 0, SlimDX.DXGI.Format.R32_SInt, 20, 0), // charcode
                    new InputElement("ROTATE", 0, SlimDX.DXGI.Format.R32_Float, 24, 0), // rotation
                    new InputElement("LBLIDX", 0, SlimDX.DXGI.Format.R32_SInt, 28, 0) // label index
                };

                // Five elements totalling 48 bytes. The data effect's palette legend layout
                // repeats this element set exactly.
                InputElement[] textStaticRectElements = new[]
                {
                    new InputElement("ORIGIN", 0, SlimDX.DXGI.Format.R32G32_Float, 0, 0),
                    new InputElement("OFFSET", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0),
                    new InputElement("RECTSZ", 0, SlimDX.DXGI.Format.R32G32_Float, 16, 0),
                    new InputElement("SZOFST", 0, SlimDX.DXGI.Format.R32G32_Float, 24, 0),
                    new InputElement("RCOLOR", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 32, 0)
                };

                // Offsets run 0, 8, 16, 24, 28, 32, 36, 40, 44, then a float4 SHPCOLOR at 48, for
                // 64 bytes.
                InputElement[] textGeographicalEllipseElements = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("RADIUS", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0),
                    new InputElement("RADFAC", 0, SlimDX.DXGI.Format.R32G32_Float, 16, 0),
                    new InputElement("INITANG", 0, SlimDX.DXGI.Format.R32_Float, 24, 0),
                    new InputElement("NUMSTEPS", 0, SlimDX.DXGI.Format.R32_SInt, 28, 0),
                    new InputElement("STEPSIZE", 0, SlimDX.DXGI.Format.R32_Float, 32, 0),
                    new InputElement("ROTANG", 0, SlimDX.DXGI.Format.R32_Float, 36, 0),
                    new InputElement("UNIXTIME", 0, SlimDX.DXGI.Format.R32_UInt, 40, 0),
                    new InputElement("DURATION", 0, SlimDX.DXGI.Format.R32_UInt, 44, 0),
                    new InputElement("SHPCOLOR", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 48, 0)
                };

                // Two float4 values make 32 bytes, matching the element stride of
                // TXT_StreamBuffer.
                InputElement[] textLinePrimitivesElements = new[]
                {
                    new InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 0, 0),
                    new InputElement("COLOR", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 16, 0)
                };

                // One pair of signed ints, the same 8 bytes GenerateTestBuffers writes for each
                // tick vertex (i, then j).
                InputElement[] textTicksElements = new[]
                {
                    new InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0)
                };

                // The geographical layout comes from RenderGeographicalText and the static layout
                // from RenderStaticText. The local names istaticpass and igeopass are attached to
                // the other technique of the pair.
                var istaticpass = Renderer.TXT_RenderGeographicalText.GetPassByIndex(0).Description;
                Renderer.TXT_GeographicalInputLayout = new InputLayout(Renderer.device, istaticpass.Signature, textGeographicalElements);

                var itemporalpass = Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(0).Description;
                Renderer.TXT_GeographicalTemporalInputLayout = new InputLayout(Renderer.device, itemporalpass.Signature, textGeographicalElementsT);
                
                var igeopass = Renderer.TXT_RenderStaticText.GetPassByIndex(0).Description;
                Renderer.TXT_StaticInputLayout = new InputLayout(Renderer.device, igeopass.Signature, textStaticElements);
                
                var istatictxtpass = Renderer.TXT_RenderStaticRect.GetPassByIndex(0).Description;
                Renderer.TXT_StaticRectInputLayout = new InputLayout(Renderer.device, istatictxtpass.Signature, textStaticRectElements);
                
                // The ellipse layout is built from the RenderGeographicalEllipseSB pass. The fill
                // technique does not get a layout of its own here.
                var iellipsepass = Renderer.TXT_RenderGeographicalEllipseSB.GetPassByIndex(0).Description;
                Renderer.TXT_GeographicalEllipseInputLayout = new InputLayout(Renderer.device, iellipsepass.Signature, textGeographicalEllipseElements);
                
                var iexlinepass = Renderer.TXT_ExpandLinePrimitives.GetPassByIndex(0).Description;
                Renderer.TXT_LinePrimitiveInputLayout = new InputLayout(Renderer.device, iexlinepass.Signature, textLinePrimitivesElements);

                var itickspass = Renderer.TXT_RenderTicks.GetPassByIndex(0).Description;
                Renderer.TXT_TickLayout = new InputLayout(Renderer.device, itickspass.Signature, textTicksElements);
            }
            catch (Exception e)
            {
                // On failure the text handles after the failing line stay null. The 4D block below
                // still runs and will fail in turn if TXT_Effect itself is null.
                Program.Print(Color.Red, "D3D", "Text effect failed to load: " + e.Message + "\n" + e.StackTrace);
            }

            // Optional 4D polygon renderer. Any failure leaves it off so the 2D path is untouched.
            Polygon4DAvailable = false;

            // Every exception in this block, including a null TXT_Effect, is caught below and
            // leaves Polygon4DAvailable false.
            try
            {
                Renderer.TXT_RenderGeographicalPolygon4DFill = Renderer.TXT_Effect.GetTechniqueByName("RenderGeographicalPolygon4DFill");

                // The lookup is tested both for null and with IsValid, and either failure is
                // turned into an exception. That routes a missing technique to the same catch as
                // any other failure.
                if (Renderer.TXT_RenderGeographicalPolygon4DFill == null || !Renderer.TXT_RenderGeographicalPolygon4DFill.IsValid)
                    throw new Exception("RenderGeographicalPolygon4DFill is not in Text.fx. Recompile TXTShader.fx.");

                // These seven handles are assigned only here, so they stay null whenever the check
                // above throws.
                Renderer.TXT_PolyTemporalFilterMode = Renderer.TXT_Effect.GetVariableByName("PolyTemporalFilterMode").AsScalar();
                Renderer.TXT_PolyInvertColors = Renderer.TXT_Effect.GetVariableByName("PolyInvertColors").AsScalar();
                Renderer.TXT_PolyFillScale = Renderer.TXT_Effect.GetVariableByName("PolyFillScale").AsScalar();
                Renderer.TXT_PolyBorderScale = Renderer.TXT_Effect.GetVariableByName("PolyBorderScale").AsScalar();
                Renderer.TXT_PolyOverrideColors = Renderer.TXT_Effect.GetVariableByName("PolyOverrideColors").AsScalar();
                Renderer.TXT_PolyOverrideFill = Renderer.TXT_Effect.GetVariableByName("PolyOverrideFill").AsVector();
                Renderer.TXT_PolyOverrideBorder = Renderer.TXT_Effect.GetVariableByName("PolyOverrideBorder").AsVector();

                // The first ten elements repeat the 64-byte ellipse layout offset for offset.
                // POLYID at 64 and PFLAGS at 68 extend the record to 72 bytes.
                var poly4DElements = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("RADIUS", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0),
                    new InputElement("RADFAC", 0, SlimDX.DXGI.Format.R32G32_Float, 16, 0),
                    new InputElement("INITANG", 0, SlimDX.DXGI.Format.R32_Float, 24, 0),
                    new InputElement("NUMSTEPS", 0, SlimDX.DXGI.Format.R32_SInt, 28, 0),
                    new InputElement("STEPSIZE", 0, SlimDX.DXGI.Format.R32_Float, 32, 0),
                    new InputElement("ROTANG", 0, SlimDX.DXGI.Format.R32_Float, 36, 0),
                    new InputElement("UNIXTIME", 0, SlimDX.DXGI.Format.R32_UInt, 40, 0),
                    new InputElement("DURATION", 0, SlimDX.DXGI.Format.R32_UInt, 44, 0),
                    new InputElement("SHPCOLOR", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 48, 0),
                    new InputElement("POLYID", 0, SlimDX.DXGI.Format.R32_UInt, 64, 0),
                    new InputElement("PFLAGS", 0, SlimDX.DXGI.Format.R32_UInt, 68, 0)
                };

                var poly4DPass = Renderer.TXT_RenderGeographicalPolygon4DFill.GetPassByIndex(0).Description;
                Renderer.TXT_GeographicalPolygon4DInputLayout = new InputLayout(Renderer.device, poly4DPass.Signature, poly4DElements);

                // Sets the starting values before the flag is raised, so the first 4D draw never
                // sees unset variables.
                ResetPolygon4DVariables();
                Polygon4DAvailable = true;
            }
            catch (Exception e)
            {
                // Printed in orange, not red. The rest of the renderer continues without 4D
                // polygons.
                Program.Print(Color.Orange, "D3D", "4D polygons are off: " + e.Message);
            }

            // compile data effects
            ShaderBytecode DAT = null;

            // A null result selects the embedded Data.fx path, as with the GIS and text sources.
            string datSource = Program.GetResourceFileText("GURU2.Rendering.Shaders.DATShader.fx");

            if (datSource == null)
            {
                if (App.DEVMODE)
                    Program.Print(Color.LawnGreen, "D3D", "DATShader.fx is not embedded; using precompiled Data.fx.");
            }
            else
            {
            try
            {
                // Include directives are resolved before compiling. DAT is assigned before the
                // write, so a write failure still leaves the compiled bytecode in use.
                DAT = ShaderBytecode.Compile(ShaderIncludes.Resolve(datSource), null, "fx_5_0", ShaderFlags.None, EffectFlags.None);
                MemoryStream m = new MemoryStream((int)DAT.Data.Length);
                DAT.Data.CopyTo(m);
                m.Position = 0;

                // FileMode.Create overwrites any Data.fx already in the Root folder.
                FileStream f = new FileStream(ApplicationData.Folders["Root"] + "Data.fx", FileMode.Create);
                m.CopyTo(f);
                m.Close();
                f.Close();

                Program.Print(Color.LawnGreen, "D3D", "Data shader compiled from code.");
            }
            catch (Exception g)
            {
                Program.Print(Color.Red, "D3D", g.Message + "\n" + g.StackTrace);
            }
            }

            try
            {
                if (DAT == null)
                {
                    // DAT is still null here only when no source was embedded or compilation
                    // threw.
                    DAT = new ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Data.fx"), true, false));
                }

                // Any exception after this point stops the remaining data lookups and layouts. It
                // is printed in the catch below and does not reach Initialize.
                DAT_Effect = new Effect(Renderer.device, DAT);

                // Several fields differ from their technique names.
                // DAT_RenderGeographicalMeshPalette takes "RenderMeshPalette", and the hexagonal
                // field takes "RenderHexagonMeshPalette_Textured".
                Renderer.DAT_RenderPaletteLegend = Renderer.DAT_Effect.GetTechniqueByName("RenderPaletteLegend");
                Renderer.DAT_RenderPaletteLegendBackground = Renderer.DAT_Effect.GetTechniqueByName("RenderPaletteLegendBackground");
                Renderer.DAT_RenderGeographicalMeshPalette = Renderer.DAT_Effect.GetTechniqueByName("RenderMeshPalette");
                Renderer.DAT_RenderCartesianMeshPalette = Renderer.DAT_Effect.GetTechniqueByName("RenderCartesianMeshPalette");
                Renderer.DAT_RenderCartesianMeshRGB = Renderer.DAT_Effect.GetTechniqueByName("RenderCartesianMeshRGB");
                Renderer.DAT_RenderGeographicalMeshRGB = Renderer.DAT_Effect.GetTechniqueByName("RenderMeshRGB");
                Renderer.DAT_RenderGeographicalMeshRG = Renderer.DAT_Effect.GetTechniqueByName("RenderMeshRG");
                Renderer.DAT_RenderGeographicalMeshPalette_Textured = Renderer.DAT_Effect.GetTechniqueByName("RenderMeshPalette_Textured");
                Renderer.DAT_RenderGeographicalHexagonalMeshPalette = Renderer.DAT_Effect.GetTechniqueByName("RenderHexagonMeshPalette_Textured");
                Renderer.DAT_RenderGeographicalMeshRGB_Textured = Renderer.DAT_Effect.GetTechniqueByName("RenderMeshRGB_Textured");
                Renderer.DAT_RenderGeographicalMeshRGBV_Textured = Renderer.DAT_Effect.GetTechniqueByName("RenderMeshRGBV_Textured");

                Renderer.DAT_InverseCanvasHalfWidth = Renderer.DAT_Effect.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                Renderer.DAT_InverseCanvasHalfHeight = Renderer.DAT_Effect.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                Renderer.DAT_DrawDepth = Renderer.DAT_Effect.GetVariableByName("DrawDepth").AsScalar();
                Renderer.DAT_XHalfLineWidth = Renderer.DAT_Effect.GetVariableByName("XHalfLineWidth").AsScalar();
                Renderer.DAT_YHalfLineWidth = Renderer.DAT_Effect.GetVariableByName("YHalfLineWidth").AsScalar();
                Renderer.DAT_SP0 = Renderer.DAT_Effect.GetVariableByName("SP0").AsScalar();
                Renderer.DAT_SP1 = Renderer.DAT_Effect.GetVariableByName("SP1").AsScalar();
                Renderer.DAT_RLon = Renderer.DAT_Effect.GetVariableByName("RLon").AsScalar();
                Renderer.DAT_p0 = Renderer.DAT_Effect.GetVariableByName("p0").AsScalar();
                Renderer.DAT_F = Renderer.DAT_Effect.GetVariableByName("F").AsScalar();
                Renderer.DAT_n = Renderer.DAT_Effect.GetVariableByName("n").AsScalar();
                Renderer.DAT_Local = new LocalProjectionVars(Renderer.DAT_Effect, "GIS");
                // The data-effect scalars are fetched in this order. A missing name stops the
                // block at that point.
                Renderer.DAT_RF = Renderer.DAT_Effect.GetVariableByName("RF").AsScalar();
                Renderer.DAT_NoData = Renderer.DAT_Effect.GetVariableByName("NoData").AsScalar();
                Renderer.DAT_TextureGates = Renderer.DAT_Effect.GetVariableByName("TextureGates").AsScalar();
                Renderer.DAT_TextureRays = Renderer.DAT_Effect.GetVariableByName("TextureRays").AsScalar();
                Renderer.DAT_RotatesClockwise = Renderer.DAT_Effect.GetVariableByName("RotatesClockwise").AsScalar();
                Renderer.DAT_FilterActive = Renderer.DAT_Effect.GetVariableByName("FilterActive").AsScalar();
                Renderer.DAT_FilterValue = Renderer.DAT_Effect.GetVariableByName("FilterValue").AsScalar();
                Renderer.DAT_FilterComparison = Renderer.DAT_Effect.GetVariableByName("FilterComparison").AsScalar();
                Renderer.DAT_valueData = Renderer.DAT_Effect.GetVariableByName("valueData").AsResource();
                Renderer.DAT_filterData = Renderer.DAT_Effect.GetVariableByName("filterData").AsResource();
                Renderer.DAT_NextAdjacency = Renderer.DAT_Effect.GetVariableByName("NextAdjacency").AsResource();
                Renderer.DAT_PrevAdjacency = Renderer.DAT_Effect.GetVariableByName("PrevAdjacency").AsResource();
                Renderer.DAT_Nyquist = Renderer.DAT_Effect.GetVariableByName("Nyquist").AsScalar();
                Renderer.DAT_nSteps = Renderer.DAT_Effect.GetVariableByName("nSteps").AsScalar();
                Renderer.DAT_ColorSteps = Renderer.DAT_Effect.GetVariableByName("ColorSteps").AsResource();
                Renderer.DAT_Smooth = Renderer.DAT_Effect.GetVariableByName("Smooth").AsScalar();
                Renderer.DAT_PtScaleX = Renderer.DAT_Effect.GetVariableByName("PtScaleX").AsScalar();
                Renderer.DAT_PtScaleY = Renderer.DAT_Effect.GetVariableByName("PtScaleY").AsScalar();
                Renderer.DAT_CenterX = Renderer.DAT_Effect.GetVariableByName("CenterX").AsScalar();
                Renderer.DAT_CenterY = Renderer.DAT_Effect.GetVariableByName("CenterY").AsScalar();
                Renderer.DAT_UserScaler = Renderer.DAT_Effect.GetVariableByName("UserScaler").AsScalar();
                Renderer.DAT_UserOffset = Renderer.DAT_Effect.GetVariableByName("UserOffset").AsScalar();
                Renderer.DAT_Scaler = Renderer.DAT_Effect.GetVariableByName("Scaler").AsScalar();
                Renderer.DAT_Offset = Renderer.DAT_Effect.GetVariableByName("Offset").AsScalar();
                Renderer.DAT_EnableRGB = Renderer.DAT_Effect.GetVariableByName("EnableRGB").AsScalar();
                Renderer.DAT_RData = Renderer.DAT_Effect.GetVariableByName("RData").AsResource();
                Renderer.DAT_GData = Renderer.DAT_Effect.GetVariableByName("GData").AsResource();
                Renderer.DAT_BData = Renderer.DAT_Effect.GetVariableByName("BData").AsResource();
                Renderer.DAT_MosaicRestrict = Renderer.DAT_Effect.GetVariableByName("MosaicRestrict").AsScalar();
                Renderer.DAT_MosaicMaxGates = Renderer.DAT_Effect.GetVariableByName("MosaicMaxRange").AsResource();
                Renderer.DAT_SweepRestrict = Renderer.DAT_Effect.GetVariableByName("SweepRestrict").AsScalar();
                // SweepMaxGates is a scalar, while the mosaic range just above is a resource
                // variable.
                Renderer.DAT_SweepMaxGates = Renderer.DAT_Effect.GetVariableByName("SweepMaxGates").AsScalar();

                // configure input layouts so the geometry is packaged properly
                InputElement[] datGeographicalPalette = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("DCOORD", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0)
                };

                // Same 48-byte, five-element rectangle vertex as the text effect's static
                // rectangle layout.
                InputElement[] datPaletteLegendVertex = new[]
                {
                    new InputElement("ORIGIN", 0, SlimDX.DXGI.Format.R32G32_Float, 0, 0),
                    new InputElement("OFFSET", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0),
                    new InputElement("RECTSZ", 0, SlimDX.DXGI.Format.R32G32_Float, 16, 0),
                    new InputElement("SZOFST", 0, SlimDX.DXGI.Format.R32G32_Float, 24, 0),
                    new InputElement("RCOLOR", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 32, 0)
                };

                // The textured mesh vertex uses an integer LATLON pair and a float2 TCOORD at
                // offset 8, 16 bytes in all. The untextured geographical mesh vertex has the same
                // layout with DCOORD in place of TCOORD.
                InputElement[] datGeographicalPalette_Textured = new[]
                {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("TCOORD", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0)
                };

                // Uses the same 16-byte shape as the textured mesh vertex, with an integer
                // POSITION in place of LATLON.
                InputElement[] datCartesianPalette = new[]
                {
                    new InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0),
                    new InputElement("TCOORD", 0, SlimDX.DXGI.Format.R32G32_Float, 8, 0)
                };

                // Built from pass 0 of RenderMeshPalette, so the other geographical mesh
                // techniques drawn with DAT_InputLayout need the same LATLON and DCOORD inputs.
                var pipassgeo = Renderer.DAT_RenderGeographicalMeshPalette.GetPassByIndex(0).Description;
                Renderer.DAT_InputLayout = new InputLayout(Renderer.device, pipassgeo.Signature, datGeographicalPalette);

                var pipassgeotxt = Renderer.DAT_RenderGeographicalMeshPalette_Textured.GetPassByIndex(0).Description;
                Renderer.DAT_InputLayout_Textured = new InputLayout(Renderer.device, pipassgeotxt.Signature, datGeographicalPalette_Textured);

                var pipasscart = Renderer.DAT_RenderCartesianMeshPalette.GetPassByIndex(0).Description;
                Renderer.DAT_InputLayout_Textured = new InputLayout(Renderer.device, pipassgeotxt.Signature, datGeographicalPalette_Textured);

                // The rectangle layout comes from RenderPaletteLegend, which the local name
                // pipasslegbg labels as the background pass.
                var pipasslegbg = Renderer.DAT_RenderPaletteLegend.GetPassByIndex(0).Description;
                Renderer.DAT_RectInputLayout = new InputLayout(Renderer.device, pipasslegbg.Signature, datPaletteLegendVertex);
            }
            catch (Exception e)
            {
                // On failure the remaining data handles stay null, and CompileEffects goes on to
                // the wind overlay and plotting effects.
                Program.Print(Color.Red, "D3D", e.Message + "\n" + e.StackTrace);
            }

            // Wind overlay has its own shader and GPU objects.
            // Keep this after the main data-shader block so wind is not tied to mesh palette shader
            // compilation.
            WindOverlay.Initialize(Renderer.device);

            // compile lightning plot effects
            ShaderBytecode PLT = null;

            // The plotting source is compiled without ShaderIncludes.Resolve. A compile or write
            // failure falls through to the embedded Plot.fx and prints nothing.
            try
            {
                PLT = ShaderBytecode.Compile(Program.GetResourceFileText("GURU2.Rendering.Shaders.PLTShader.fx"), null, "fx_5_0", ShaderFlags.None, EffectFlags.None);
                MemoryStream m = new MemoryStream((int)PLT.Data.Length);
                PLT.Data.CopyTo(m);
                m.Position = 0;

                // FileMode.Create overwrites any Plot.fx already in the Root folder. PLT is
                // already set by this point, so a write failure keeps the compiled bytecode.
                FileStream f = new FileStream(ApplicationData.Folders["Root"] + "Plot.fx", FileMode.Create);
                m.CopyTo(f);
                m.Close();
                f.Close();

                Program.Print(Color.LawnGreen, "D3D", "Plotting shader compiled from code.");
            }
            catch (Exception)
            {
            }

            try
            {
                // PLT is null here only when compilation threw.
                if (PLT == null)
                {
                    PLT = new ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Plot.fx"), true, false));
                }

                // Any failure from here on is caught by the empty handler at the end, so the
                // remaining plot handles and layouts stay null with no message.
                PLT_Effect = new Effect(Renderer.device, PLT);

                PLT_RenderLinesOscilloscope = PLT_Effect.GetTechniqueByName("RenderLinesOscilloscope");
                PLT_RenderLinesSolar = PLT_Effect.GetTechniqueByName("RenderLinesSolar");
                // These scalars are fetched after the two techniques and before the layouts. A
                // missing name skips both layouts.
                PLT_MinMag = PLT_Effect.GetVariableByName("MinMag").AsScalar();
                PLT_MaxMag = PLT_Effect.GetVariableByName("MaxMag").AsScalar();
                PLT_Samples = PLT_Effect.GetVariableByName("Samples").AsScalar();
                PLT_BurstCount = PLT_Effect.GetVariableByName("BurstCount").AsScalar();
                PLT_LatestBurst0 = PLT_Effect.GetVariableByName("LatestBurst0").AsScalar();
                PLT_LatestBurst1 = PLT_Effect.GetVariableByName("LatestBurst1").AsScalar();
                PLT_FirstBurst = PLT_Effect.GetVariableByName("FirstBurst").AsScalar();
                PLT_AzCenter = PLT_Effect.GetVariableByName("AzCenter").AsScalar();
                PLT_HalfAzWindow = PLT_Effect.GetVariableByName("HalfAzWindow").AsScalar();
                PLT_DetectionThreshold = PLT_Effect.GetVariableByName("DetectionThreshold").AsScalar();

                // configure input layouts so the geometry is packaged properly
                InputElement[] pulseElements = new[]
                {
                    new InputElement("SEQN", 0, SlimDX.DXGI.Format.R32_SInt, 0, 0),
                    new InputElement("CHAN", 0, SlimDX.DXGI.Format.R32_SInt, 4, 0),
                    new InputElement("SAMP", 0, SlimDX.DXGI.Format.R32_SInt, 8, 0),
                    new InputElement("MAG", 0, SlimDX.DXGI.Format.R32_Float, 12, 0)
                };

                // The pulse layout has integer SEQN, CHAN and SAMP at 0, 4 and 8 and a float MAG
                // at 12. This solar layout swaps SAMP for a float AZIM at offset 8, keeping the
                // 16-byte size.
                InputElement[] solarElements = new[]
                {
                    new InputElement("SEQN", 0, SlimDX.DXGI.Format.R32_SInt, 0, 0),
                    new InputElement("CHAN", 0, SlimDX.DXGI.Format.R32_SInt, 4, 0),
                    new InputElement("AZIM", 0, SlimDX.DXGI.Format.R32_Float, 8, 0),
                    new InputElement("MAG", 0, SlimDX.DXGI.Format.R32_Float, 12, 0)
                };

                // Each plot layout is built from pass 0 of the technique that draws with it.
                var ppulspass = Renderer.PLT_RenderLinesOscilloscope.GetPassByIndex(0).Description;
                Renderer.PLT_PulseInputLayout = new InputLayout(Renderer.device, ppulspass.Signature, pulseElements);

                var psolpass = Renderer.PLT_RenderLinesSolar.GetPassByIndex(0).Description;
                Renderer.PLT_SolarInputLayout = new InputLayout(Renderer.device, psolpass.Signature, solarElements);
            }
            catch (Exception)
            {

            }
            
        }

        /// <summary>
        /// Builds two immutable vertex buffers and their layout: a one-vertex boundary buffer and a
        /// grid of integer tick offsets. It runs after CompileEffects because the boundary layout
        /// needs the SHP_RenderPoints2D pass.
        /// </summary>
        static void GenerateTestBuffers()
        {
            // Same element set as the shape effect's base layout: two signed ints at 0 and an
            // unsigned ID at 8, 12 bytes per vertex.
            InputElement[] staticElements = new[]
              {
                    new InputElement("LATLON", 0, SlimDX.DXGI.Format.R32G32_SInt, 0, 0), // x,y
                    new InputElement("ID", 0, SlimDX.DXGI.Format.R32_UInt, 8, 0)
            };

            // Boundary Buffer
            Renderer.BOU_Stream = new DataStream(BOU_VertexCount * BOU_VertexSize, false, true);
            // The stream holds 1 × 12 = 12 bytes. The two signed ints fill the LATLON slot at
            // offsets 0 and 4.
            Renderer.BOU_Stream.Write(-1255925985);
            Renderer.BOU_Stream.Write(954795090);
            // Written as an unsigned int to fill the ID slot at offset 8. That completes the
            // 12-byte vertex exactly.
            Renderer.BOU_Stream.Write(1u);
            // Rewound so the Buffer constructor reads the data from the first byte.
            Renderer.BOU_Stream.Position = 0;

            // The size is taken from the stream length (12). Default usage with no CPU access
            // means the contents are fixed at creation and cannot be mapped from the CPU.
            var bouDescription = new BufferDescription((int)BOU_Stream.Length,
                ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            Renderer.BOU_Vertices = new Buffer(Renderer.device, Renderer.BOU_Stream, bouDescription);

            // package a *second* layout for the first technique (shared between them)
            var bouPass = Renderer.SHP_RenderPoints2D.GetPassByIndex(0).Description;
            // If CompileEffects left SHP_RenderPoints2D null, this line throws. The exception
            // reaches Initialize's catch and GenerateLegendBG is skipped.
            Renderer.BOU_Layout = new InputLayout(Renderer.device, bouPass.Signature, staticElements);

            // The tick grid spans -Reach to +Reach on both axes inclusive: 2 × 50 + 1 = 101 values
            // per axis.
            int Reach = 50;

            // Create a mapping stream
            TIX_Stream = new DataStream((((Reach * 2) + 1) * ((Reach * 2) + 1)) * (2 * sizeof(uint)), false, true);
            // 101 × 101 = 10201 vertices. At two 4-byte ints each, the stream above is 81,608
            // bytes.
            TickCount = (((Reach * 2) + 1) * ((Reach * 2) + 1));

            // i is the outer loop and j the inner one. Vertex k holds (i, j) with k = (i + 50) ×
            // 101 + (j + 50). For example, vertex 0 is (-50, -50), vertex 101 is (-49, -50) and
            // vertex 10200 is (50, 50).
            for (int i = Reach * -1; i < Reach + 1; i++)
            {
                for (int j = Reach * -1; j < Reach + 1; j++)
                {
                    // i and j are ints, and the stream was sized with sizeof(uint); both are four
                    // bytes, so each pair takes the 8 bytes per vertex allowed.
                    TIX_Stream.Write(i);
                    TIX_Stream.Write(j);
                }
            }

            // Rewound before the buffer reads the stream, as with the boundary stream.
            TIX_Stream.Position = 0;

            BufferDescription TIXDescription = new BufferDescription((int)TIX_Stream.Length,
                    ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            // A default-usage vertex buffer with no CPU access, sized from the 81,608-byte stream.
            TIX_Vertices = new Buffer(Renderer.device, TIX_Stream, TIXDescription);
        }

        /// <summary>
        /// Builds four rectangles. Each takes five float arrays of widths 2, 2, 2, 2 and 4, the
        /// same widths as the ORIGIN, OFFSET, RECTSZ, SZOFST and RCOLOR elements of the rectangle
        /// layouts. All values are derived from App.ColorBarWidth, so a later change to that width
        /// is not reflected until this runs again.
        /// </summary>
        static void GenerateLegendBG()
        {
            // generate the three rectangles to sandwich the colorbar
            var prims = new List<OverlayPrimitiveGeometry>();

            // edge colored rect
            prims.Add(new OverlayPrimitiveGeometry(new[] { -1f, -1f }, new[] { 6f, 6f }, new[] { App.ColorBarWidth + 8f, -1f }, new[] { 0f, -6f }, new[] { 0f, 0f, 0f, 1f }));
            // Across the three background rectangles and the colour bar, the second array steps 6,
            // 7, 9, 10 while the third array's first value steps ColorBarWidth + 8, + 6, + 2, + 0,
            // and the fourth array's second value steps -6, -7, -9, -10. With ColorBarWidth at
            // 200, the widths are 208, 206, 202 and 200.
            prims.Add(new OverlayPrimitiveGeometry(new[] { -1f, -1f }, new[] { 7f, 7f }, new[] { App.ColorBarWidth + 6f, -1f }, new[] { 0f, -7f }, new[] { 1f, 1f, 1f, 1f }));
            prims.Add(new OverlayPrimitiveGeometry(new[] { -1f, -1f }, new[] { 9f, 9f }, new[] { App.ColorBarWidth + 2f, -1f }, new[] { 0f, -9f }, new[] { 0f, 0f, 0f, 1f }));

            // The three rectangles are stored in the order they were added.
            ColorBarBG = prims.ToArray();

            // The colour bar rectangle gets an all-zero four-value colour array.
            ColorBarGeometry = new OverlayPrimitiveGeometry(new[] { -1f, -1f }, new[] { 10f, 10f }, new[] { App.ColorBarWidth, -1f }, new[] { 0f, -10f }, new float[4]);
        }

        /// <summary>
        /// Draws the given vertex count once for each pass of the technique, starting at vertex 0.
        /// Apply uploads the effect's current variable values and shaders. Uniforms must therefore
        /// be set before this call, while the vertex buffer, input layout and topology must already
        /// be bound by the caller.
        /// </summary>
        public static void ExecuteTechnique(EffectTechnique T, int Vertices)
        {
            // a bit of unrolling allows us to apply the state further down the pipeline only once per call
            // it has a marginal effect, but one that is noticeable in real time
            for (int i = 0; i < T.Description.PassCount; i++)
            {
                // Applying a pass binds that pass's state on the immediate context, replacing what
                // the previous pass set.
                T.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                // Each pass redraws the same vertex range, so a two-pass technique draws the
                // geometry twice.
                Renderer.device.ImmediateContext.Draw(Vertices, 0);
            }
        }

        /// <summary>
        /// The indexed counterpart of ExecuteTechnique. It needs an index buffer already bound and
        /// draws the given index count per pass, from index 0 with base vertex 0.
        /// </summary>
        public static void ExecuteTechniqueIndexed(EffectTechnique T, int Indices)
        {
            // a bit of unrolling allows us to apply the state further down the pipeline only once per call
            // it has a marginal effect, but one that is noticeable in real time
            for (int i = 0; i < T.Description.PassCount; i++)
            {
                T.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                // Start index and base vertex are both zero, so indices address the bound vertex
                // buffer from its first vertex.
                Renderer.device.ImmediateContext.DrawIndexed(Indices, 0, 0);
            }
        }

        /// <summary>
        /// Writes one Lambert projection into the shape, text and data effects and the wind
        /// overlay. Each effect has its own copies of these variables, so a projection change has
        /// to go through this method to keep all layers aligned.
        /// </summary>
        public static void SetProjectionUniforms(GIS.Projections.Lambert lp)
        {
            // The reference longitude in degrees is scaled by LON_SCALE and truncated toward zero.
            // For example, -97.5 gives about -1,163,220,309.3, stored as -1163220309.
            int RLon = (int)(lp.ReferenceLongitude * LON_SCALE);
            // Computed once and passed to all three effects and the wind overlay, so they receive
            // identical local projection values.
            var local = LocalProjectionUniforms.From(lp);

            // The double projection parameters are cast to float here, losing precision beyond
            // single precision.
            Renderer.SHP_SP0.Set((float)lp.SP0);
            Renderer.SHP_RLon.Set(RLon);
            Renderer.SHP_p0.Set((float)lp.p0);
            Renderer.SHP_n.Set((float)lp.n);
            Renderer.SHP_F.Set((float)lp.F);

            // The text effect receives the same five values as the shape effect.
            Renderer.TXT_SP0.Set((float)lp.SP0);
            Renderer.TXT_RLon.Set(RLon);
            Renderer.TXT_p0.Set((float)lp.p0);
            Renderer.TXT_n.Set((float)lp.n);
            Renderer.TXT_F.Set((float)lp.F);

            // The data effect receives the same five values again.
            Renderer.DAT_SP0.Set((float)lp.SP0);
            Renderer.DAT_RLon.Set(RLon);
            Renderer.DAT_p0.Set((float)lp.p0);
            Renderer.DAT_n.Set((float)lp.n);
            Renderer.DAT_F.Set((float)lp.F);

            Renderer.SHP_Local.Set(local);
            Renderer.TXT_Local.Set(local);
            Renderer.DAT_Local.Set(local);
            // The wind overlay gets the already-converted int longitude and the same local values,
            // not the raw projection alone.
            WindOverlay.SetProjection(lp, RLon, local);
        }

        /// <summary>
        /// Saves a snapshot of a Texture2D to disk in DDS form (for debugging purposes). No longer used.
        /// </summary>
        /// <param name="tex"></param>
        /// <param name="name"></param>
        public static void SaveByteRTV(Texture2D tex, string name)
        {
        }

        /// <summary>
        /// Builds a plain-text report of the device's capabilities: feature level, support flags
        /// for five formats, multisample counts for four formats, compute and double support, and
        /// threading support. The device must already be set by Initialize.
        /// </summary>
        public static string GetDeviceInfo()
        {
            // The report is built by repeated string concatenation and returned whole.
            string output = "";

            // figuring out feature information http://msdn.microsoft.com/en-us/library/windows/desktop/ff476876(v=vs.85).aspx
            output += "feature_level: " + Renderer.device.FeatureLevel.ToString() + "\n\n";

            // check format support http://msdn.microsoft.com/en-us/library/windows/desktop/ff471325(v=vs.85).aspx
            output += "supported_formats\n";
            // CheckFormatSupport returns a flags value, and its ToString lists the supported uses
            // for each format.
            output += "    " + SlimDX.DXGI.Format.B8G8R8A8_UNorm.ToString() + ": " + Renderer.device.CheckFormatSupport(SlimDX.DXGI.Format.B8G8R8A8_UNorm).ToString() + "\n\n";
            output += "    " + SlimDX.DXGI.Format.D32_Float_S8X24_UInt.ToString() + ": " + Renderer.device.CheckFormatSupport(SlimDX.DXGI.Format.D32_Float_S8X24_UInt).ToString() + "\n\n";
            output += "    " + SlimDX.DXGI.Format.R32_UInt.ToString() + ": " + Renderer.device.CheckFormatSupport(SlimDX.DXGI.Format.R32_UInt).ToString() + "\n\n";
            output += "    " + SlimDX.DXGI.Format.R32_SInt.ToString() + ": " + Renderer.device.CheckFormatSupport(SlimDX.DXGI.Format.R32_SInt).ToString() + "\n\n";
            output += "    " + SlimDX.DXGI.Format.R32_Float.ToString() + ": " + Renderer.device.CheckFormatSupport(SlimDX.DXGI.Format.R32_Float).ToString() + "\n\n";

            // check multisample counts for standard formats
            output += "multisample_support\n";
            // Each multisample line starts with the format name, followed by the counts it
            // supports.
            output += "    " + SlimDX.DXGI.Format.B8G8R8A8_UNorm.ToString() + ": ";
            // A count is listed when the device reports at least one quality level for it. A
            // format supporting 1, 2, 4 and 8 samples prints "1 2 4 8 ", with a trailing space.
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.B8G8R8A8_UNorm, 1) > 0 ? "1 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.B8G8R8A8_UNorm, 2) > 0 ? "2 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.B8G8R8A8_UNorm, 4) > 0 ? "4 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.B8G8R8A8_UNorm, 8) > 0 ? "8 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.B8G8R8A8_UNorm, 16) > 0 ? "16 " : "";
            // Ends the line for B8G8R8A8_UNorm. The same block is repeated for R32_UInt, R32_SInt
            // and R32_Float.
            output += "\n";

            output += "    " + SlimDX.DXGI.Format.R32_UInt.ToString() + ": ";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_UInt, 1) > 0 ? "1 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_UInt, 2) > 0 ? "2 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_UInt, 4) > 0 ? "4 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_UInt, 8) > 0 ? "8 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_UInt, 16) > 0 ? "16 " : "";
            output += "\n";

            output += "    " + SlimDX.DXGI.Format.R32_SInt.ToString() + ": ";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_SInt, 1) > 0 ? "1 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_SInt, 2) > 0 ? "2 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_SInt, 4) > 0 ? "4 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_SInt, 8) > 0 ? "8 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_SInt, 16) > 0 ? "16 " : "";
            output += "\n";

            output += "    " + SlimDX.DXGI.Format.R32_Float.ToString() + ": ";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_Float, 1) > 0 ? "1 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_Float, 2) > 0 ? "2 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_Float, 4) > 0 ? "4 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_Float, 8) > 0 ? "8 " : "";
            output += Renderer.device.CheckMultisampleQualityLevels(SlimDX.DXGI.Format.R32_Float, 16) > 0 ? "16 " : "";
            output += "\n";

            // check whether a few common supported features are supported http://msdn.microsoft.com/en-us/library/windows/desktop/ff476123(v=vs.85).aspx
            output += "compute shader support: " + Renderer.device.CheckFeatureSupport(SlimDX.Direct3D11.Feature.ComputeShaders).ToString() + "\n";
            // Feature results are printed through their ToString values.
            output += "double support: " + Renderer.device.CheckFeatureSupport(SlimDX.Direct3D11.Feature.Doubles).ToString() + "\n";

            // Both flags start false and are filled by the threading query below.
            bool supaccess = false;
            bool supcmdlist = false;
            // The first out value is printed as concurrent resource support and the second as
            // command list support.
            Renderer.device.CheckThreadingSupport(out supaccess, out supcmdlist);

            // Printed as "True" or "False" by bool.ToString.
            output += "concurrent resource support: " + supaccess.ToString() + "\n";
            output += "command list support: " + supcmdlist.ToString() + "\n";

            return output;
        }

        public static void Shutdown()
        {
            // Left Intentionally Empty
        }

        #endregion
    }
}
