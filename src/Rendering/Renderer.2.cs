/*
 * Holds all the shared Direct3D 11 rendering state as static fields: the device, four compiled
 * effects (SHP_, TXT_, DAT_ and PLT_), handles to their techniques and variables, their input
 * layouts, and a few prebuilt vertex buffers and overlay shapes. Initialize must run once with a
 * device before anything else here is used. It stores the device, compiles the effects, builds the
 * vertex buffers and then the color-bar background, in that order, because the buffer step reads a
 * pass signature from an SHP_ technique. Each effect is first compiled from embedded source and
 * saved to the Root folder, and only if that fails is it loaded from an embedded precompiled file
 * of the same name. Callers set variable handles and then use ExecuteTechnique or
 * ExecuteTechniqueIndexed to apply each pass and draw, while RerenderAll and ForceRerenderAll pass
 * a redraw request to every registered RenderSurface.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Collections.Generic;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

using SlimDX.Windows;
using GURU2.Utilities;
using GURU2.UIComponents;
using System.Drawing;
using System.ComponentModel.Design;
using System.CodeDom;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DWrite = SlimDX.DirectWrite;

using Utilities;
using CoreData;
using GURU2.DataProcessing.NEXRAD;

namespace GURU2.Rendering
{
    /// <summary>
    /// Static class, so every field is a single copy for the whole process. All render surfaces and
    /// callers share the same device, effects and variable handles, and a value written to an
    /// effect variable stays in place until something overwrites it.
    /// </summary>
    public static class Renderer
    {
        /// <summary>
        /// Null until Initialize stores the device passed in. Every effect, input layout and buffer
        /// in this class is created on it, and ExecuteTechnique, ExecuteTechniqueIndexed and
        /// GetDeviceInfo go through it, so calling any of those before Initialize throws a
        /// NullReferenceException.
        /// </summary>
        public static SlimDX.Direct3D11.Device device = null;

        public static double DPIScale;

        //application rendering components
        public static List<RenderSurface> RenderSurfaces = new List<RenderSurface>();
        /// <summary>
        /// Assigned only by LoadAssets, which Initialize does not call, so it stays null until
        /// LoadAssets has run.
        /// </summary>
        public static VectorFont OpenSans = null;

        public static float BaseFontScaler = 1.0f;
        public static float BasePlaceLabelFontSize = 12f;
        public static float BaseLegendFontSize = 12f;
        public static float BaseDatasetLabelFontSize = 14f;
        public static float BaseScaleLabelFontSize = 14f;
        public static float BaseProductLabelFontSize = 16f;

        /// <summary>
        /// GenerateLegendBG fills both fields: ColorBarBG with three rectangles in black, white,
        /// black order, and ColorBarGeometry with the bar rectangle itself. Both read
        /// App.ColorBarWidth only at that moment, so a later change to the width is not reflected
        /// in them.
        /// </summary>
        public static OverlayPrimitiveGeometry[] ColorBarBG = null;
        public static OverlayPrimitiveGeometry ColorBarGeometry = null;

        /// <summary>
        /// Replaced with a new empty dictionary on every Initialize call, so any entries added
        /// before a second Initialize are dropped.
        /// </summary>
        public static Dictionary<string, MeshDatasetGeometry> MRMSGeometry = null;

        //global shader components
        public static Effect SHP_Effect = null;
        /// <summary>
        /// Each input layout that CompileEffects assigns is created against pass 0 of one SHP_
        /// technique from an element array there, and that array defines the vertex byte layout the
        /// bound vertex buffer must follow.
        /// </summary>
        public static InputLayout SHP_InputLayout = null;
        public static InputLayout SHP_InputLayoutStyled = null;
        public static InputLayout SHP_InputLayout3D = null;
        public static InputLayout SHP_InputLayoutCartesian = null;
        public static InputLayout SHP_InputLayoutTemporal = null;
        public static InputLayout SHP_InputLayout3DTemporal = null;
        public static InputLayout SHP_InputLayout3DTemporalFlash = null;

        /// <summary>
        /// Technique handles, each assigned in CompileEffects by looking up the shader technique
        /// whose name is the field name without the SHP_ prefix. Bind a matching input layout
        /// before passing one to ExecuteTechnique.
        /// </summary>
        public static EffectTechnique SHP_RenderPoints2D = null;
        public static EffectTechnique SHP_RenderPoints3D = null;
        public static EffectTechnique SHP_RenderPoints2DT = null;
        public static EffectTechnique SHP_RenderPoints3DT = null;
        public static EffectTechnique SHP_RenderPoints3DT_RHI = null;
        public static EffectTechnique SHP_RenderPoints3DTFlash = null;
        public static EffectTechnique SHP_RenderPoints3DTFlash_RHI = null;
        public static EffectTechnique SHP_RenderLines = null;
        public static EffectTechnique SHP_RenderLinesStyled = null;
        public static EffectTechnique SHP_RenderLinesStyledID = null;
        public static EffectTechnique SHP_RenderLines2DT = null;
        public static EffectTechnique SHP_RenderLines2DT_Winsond = null;
        public static EffectTechnique SHP_RenderFill = null;
        public static EffectTechnique SHP_RenderFill2DT = null;
        public static EffectTechnique SHP_RenderPointsCartesian = null;
        public static EffectTechnique SHP_RenderPointsCartesianTemporal = null;
        public static EffectTechnique SHP_RenderLinesCartesian = null;
        public static EffectTechnique SHP_RenderFillCartesian = null;
        /// <summary>
        /// Handles to SHP_ effect variables. Writing through one changes the effect's copy of the
        /// variable, and the GPU sees it only when a pass is next applied, as ExecuteTechnique
        /// does. Several names (InverseCanvasHalfWidth, DrawDepth, SP0, Cache and others) also
        /// exist on the TXT_ and DAT_ effects as separate variables, so each effect has to be set
        /// on its own.
        /// </summary>
        public static EffectScalarVariable SHP_DPIScale = null;
        public static EffectScalarVariable SHP_TextureWidth = null;
        public static EffectScalarVariable SHP_TextureHeight = null;
        public static EffectScalarVariable SHP_GeographicScale = null;
        public static EffectScalarVariable SHP_XHalfLineWidth = null;
        public static EffectScalarVariable SHP_YHalfLineWidth = null;
        public static EffectScalarVariable SHP_SelectedIndex = null;
        public static EffectScalarVariable SHP_CurrentTime = null;
        public static EffectScalarVariable SHP_TemporalFilterMode = null;
        public static EffectScalarVariable SHP_A = null;
        public static EffectScalarVariable SHP_R = null;
        public static EffectScalarVariable SHP_G = null;
        public static EffectScalarVariable SHP_B = null;
        public static EffectScalarVariable SHP_DisableMembership = null;
        public static EffectScalarVariable SHP_FilterVisibility = null;
        public static EffectResourceVariable SHP_Visibility = null;
        public static EffectResourceVariable SHP_Membership = null;
        public static EffectResourceVariable SHP_StyleData = null;
        public static EffectScalarVariable SHP_InverseCanvasHalfWidth = null;
        public static EffectScalarVariable SHP_InverseCanvasHalfHeight = null;
        public static EffectScalarVariable SHP_DrawDepth = null;
        public static EffectScalarVariable SHP_SP0 = null;
        public static EffectScalarVariable SHP_SP1 = null;
        public static EffectScalarVariable SHP_RLon = null;
        public static EffectScalarVariable SHP_p0 = null;
        public static EffectScalarVariable SHP_F = null;
        public static EffectScalarVariable SHP_n = null;
        public static EffectScalarVariable SHP_CenterX = null;
        public static EffectScalarVariable SHP_CenterY = null;
        public static EffectScalarVariable SHP_CacheHeight = null;
        public static EffectScalarVariable SHP_CacheSouth = null;
        public static EffectScalarVariable SHP_CacheNorth = null;
        public static EffectScalarVariable SHP_CacheCenter = null;
        public static EffectResourceVariable SHP_Cache = null;
        public static EffectScalarVariable SHP_RHIRadarLat = null;
        public static EffectScalarVariable SHP_RHIRadarLon = null;
        public static EffectScalarVariable SHP_RHIRadarAzi = null;
        public static EffectScalarVariable SHP_RHIRange = null;
        public static EffectScalarVariable SHP_RHITolerance = null;

        /// <summary>
        /// Created in CompileEffects with 10,000,000 bytes, default usage, stream-output binding
        /// and a stride value of 32. That stride equals the 32-byte POSITION plus COLOR vertex of
        /// TXT_LinePrimitiveInputLayout, so at that size the buffer holds 312,500 such vertices.
        /// </summary>
        public static SlimDX.Direct3D11.Buffer TXT_StreamBuffer = null;

        public static Effect TXT_Effect = null;

        /// <summary>
        /// Handles into the TXT_ effect, bound by identical variable names in CompileEffects.
        /// FillColor, BorderColor and TickColor are vector variables, and the rest are scalar or
        /// resource variables.
        /// </summary>
        public static EffectVectorVariable TXT_FillColor = null;
        public static EffectVectorVariable TXT_BorderColor = null;
        public static EffectScalarVariable TXT_EdgeThreshold = null;
        public static EffectScalarVariable TXT_OutsideBorder = null;
        public static EffectScalarVariable TXT_PtScaleX = null;
        public static EffectScalarVariable TXT_PtScaleY = null;
        public static EffectScalarVariable TXT_DotSizeX = null;
        public static EffectScalarVariable TXT_DotSizeY = null;
        public static EffectScalarVariable TXT_FilterVisibility = null;

        public static EffectResourceVariable TXT_Visibility = null;
        public static EffectResourceVariable TXT_VertexOffsets = null;
        public static EffectResourceVariable TXT_TextureCoordinates = null;
        public static EffectResourceVariable TXT_SDFData = null;

        public static EffectScalarVariable TXT_RestrictOriginX = null;
        public static EffectScalarVariable TXT_RestrictOriginY = null;
        public static EffectScalarVariable TXT_MinX = null;
        public static EffectScalarVariable TXT_MinY = null;
        public static EffectScalarVariable TXT_MaxX = null;
        public static EffectScalarVariable TXT_MaxY = null;
        public static EffectScalarVariable TXT_TickSpacing = null;
        public static EffectScalarVariable TXT_TickSize = null;
        public static EffectScalarVariable TXT_TickWeight = null;
        public static EffectVectorVariable TXT_TickColor = null;

        public static EffectScalarVariable TXT_LineWeight = null;
        public static EffectScalarVariable TXT_MetersPerPoint = null;
        public static EffectScalarVariable TXT_CurrentTime = null;
        public static EffectScalarVariable TXT_ReductionDivisor = null;

        public static EffectScalarVariable TXT_InverseCanvasHalfWidth = null;
        public static EffectScalarVariable TXT_InverseCanvasHalfHeight = null;
        public static EffectScalarVariable TXT_DrawDepth = null;
        public static EffectScalarVariable TXT_SP0 = null;
        public static EffectScalarVariable TXT_SP1 = null;
        public static EffectScalarVariable TXT_RLon = null;
        public static EffectScalarVariable TXT_p0 = null;
        public static EffectScalarVariable TXT_F = null;
        public static EffectScalarVariable TXT_n = null;

        public static EffectScalarVariable TXT_CacheHeight = null;
        public static EffectScalarVariable TXT_CacheSouth = null;
        public static EffectScalarVariable TXT_CacheNorth = null;
        public static EffectScalarVariable TXT_CacheCenter = null;
        public static EffectResourceVariable TXT_Cache = null;

        /// <summary>
        /// Vertex sizes that follow from the element arrays in CompileEffects: 32 bytes for
        /// geographical text, 40 for its temporal form, 32 for static text, 48 for static
        /// rectangles, 64 for geographical ellipses, 32 for line primitives and 8 for ticks.
        /// </summary>
        public static InputLayout TXT_GeographicalInputLayout = null;
        public static InputLayout TXT_GeographicalTemporalInputLayout = null;
        public static InputLayout TXT_StaticInputLayout = null;
        public static InputLayout TXT_StaticRectInputLayout = null;
        public static InputLayout TXT_GeographicalEllipseInputLayout = null;
        public static InputLayout TXT_LinePrimitiveInputLayout = null;
        public static InputLayout TXT_TickLayout = null;

        /// <summary>
        /// Each of these is bound to the technique of the same name without the prefix, except
        /// TXT_ExpandLinePrimitives, which is bound to the technique ExpandStreamBufferLines.
        /// </summary>
        public static EffectTechnique TXT_RenderStaticText = null;
        public static EffectTechnique TXT_RenderStaticRect = null;
        public static EffectTechnique TXT_RenderGeographicalText = null;
        public static EffectTechnique TXT_RenderGeographicalTextTemporal = null;
        public static EffectTechnique TXT_RenderGeographicalTextDots = null;
        public static EffectTechnique TXT_RenderGeographicalEllipseSB = null;
        public static EffectTechnique TXT_RenderGeographicalEllipseFill = null;
        public static EffectTechnique TXT_ExpandLinePrimitives = null;
        public static EffectTechnique TXT_RenderTicks = null;

        //GURU2.Data Rendering
        public static SlimDX.Direct3D11.Effect DAT_Effect = null;
        /// <summary>
        /// DAT_InputLayout expects 16-byte vertices (int2 LATLON plus float2 DCOORD),
        /// DAT_InputLayout_Textured expects 16-byte vertices with TCOORD in place of DCOORD, and
        /// DAT_RectInputLayout uses the same 48-byte rectangle format as TXT_StaticRectInputLayout.
        /// </summary>
        public static SlimDX.Direct3D11.InputLayout DAT_InputLayout = null;
        public static SlimDX.Direct3D11.InputLayout DAT_InputLayout_Textured = null;
        public static SlimDX.Direct3D11.InputLayout DAT_RectInputLayout = null;

        /// <summary>
        /// LAT_SCALE is exactly twice LON_SCALE. Because both are const, their values are compiled
        /// into any code that uses them, so changing them requires rebuilding that code too.
        /// </summary>
        public const double LON_SCALE = 11930464.711111112;
        public const double LAT_SCALE = 23860929.422222223;

        /// <summary>
        /// Several of these fields are bound to technique names that differ from the field name.
        /// DAT_RenderGeographicalMeshPalette uses RenderMeshPalette,
        /// DAT_RenderGeographicalHexagonalMeshPalette uses RenderHexagonMeshPalette_Textured, and
        /// the geographical RGB, RG and textured fields use the RenderMesh names without
        /// Geographical.
        /// </summary>
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderPaletteLegend = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderPaletteLegendBackground = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalMeshPalette = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalHexagonalMeshPalette = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderCartesianMeshPalette = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderCartesianMeshRGB = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalMeshRGB = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalMeshRG = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalMeshPalette_Textured = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalMeshRGB_Textured = null;
        public static SlimDX.Direct3D11.EffectTechnique DAT_RenderGeographicalMeshRGBV_Textured = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_FilterActive = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_FilterValue = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_FilterComparison = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_UserScaler = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_UserOffset = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_MosaicRestrict = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_SweepRestrict = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_SweepMaxGates = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_NoData = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_RF = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_TextureGates = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_TextureRays = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_Smooth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_RotatesClockwise = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_Nyquist = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_Scaler = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_Offset = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_nSteps = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_PtScaleX = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_PtScaleY = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CenterX = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CenterY = null;

        /// <summary>
        /// Resource handles take a shader resource view when set, unlike the scalar handles, which
        /// take plain values.
        /// </summary>
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_filterData = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_valueData = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_PrevAdjacency = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_NextAdjacency = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_ColorSteps = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_EnableRGB = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_RData = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_GData = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_BData = null;
        /// <summary>
        /// Bound to the effect resource named MosaicMaxRange, not to a variable named
        /// MosaicMaxGates.
        /// </summary>
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_MosaicMaxGates = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_InverseCanvasHalfWidth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_InverseCanvasHalfHeight = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_DrawDepth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_XHalfLineWidth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_YHalfLineWidth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_SP0 = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_SP1 = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_RLon = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_p0 = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_F = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_n = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CacheHeight = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CacheSouth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CacheNorth = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CacheCenter = null;
        /// <summary>
        /// Bound to the effect variable RhoCache, while the SHP_ and TXT_ Cache fields are bound to
        /// variables named Cache.
        /// </summary>
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_Cache = null;

        public static SlimDX.Direct3D11.EffectScalarVariable DAT_TrigCached = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CacheBound = null;
        public static SlimDX.Direct3D11.EffectScalarVariable DAT_CacheFactor = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_SinCache = null;
        public static SlimDX.Direct3D11.EffectResourceVariable DAT_CosCache = null;

        /// <summary>
        /// PLT_ effect handles. Both of its techniques take 16-byte vertices made of four 4-byte
        /// fields, described at their element arrays in CompileEffects.
        /// </summary>
        public static SlimDX.Direct3D11.Effect PLT_Effect = null;
        public static SlimDX.Direct3D11.InputLayout PLT_PulseInputLayout = null;
        public static SlimDX.Direct3D11.InputLayout PLT_SolarInputLayout = null;
        public static SlimDX.Direct3D11.EffectTechnique PLT_RenderLinesOscilloscope = null;
        public static SlimDX.Direct3D11.EffectTechnique PLT_RenderLinesSolar = null;

        public static SlimDX.Direct3D11.EffectScalarVariable PLT_MinMag = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_MaxMag = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_Samples = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_BurstCount = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_LatestBurst0 = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_LatestBurst1 = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_FirstBurst = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_AzCenter = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_HalfAzWindow = null;
        public static SlimDX.Direct3D11.EffectScalarVariable PLT_DetectionThreshold = null;

        public static List<uint> LMAFlashTimes = null;

        //holding onto these for the time being
        public static DataStream BOU_Stream = null;
        public static SlimDX.Direct3D11.InputLayout BOU_Layout = null;
        public static SlimDX.Direct3D11.Buffer BOU_Vertices = null;
        /// <summary>
        /// BOU_VertexCount times BOU_VertexSize, 1 × 12 = 12 bytes, sets the size of BOU_Stream.
        /// Twelve bytes is exactly one vertex of the int2 LATLON plus uint ID format that
        /// GenerateTestBuffers writes.
        /// </summary>
        public static int BOU_VertexCount = 1;
        public static int BOU_VertexSize = 12;
        public static PlaceLabelGeometry BOU_Label;

        /// <summary>
        /// GenerateTestBuffers fills TIX_Stream with a 101 by 101 grid of int pairs and sets
        /// TickCount to the number of vertices written, 10,201.
        /// </summary>
        public static DataStream TIX_Stream = null;
        public static SlimDX.Direct3D11.Buffer TIX_Vertices = null;
        public static int TickCount = 0;

        public static DataStream SCL_Stream = null;
        public static SlimDX.Direct3D11.Buffer SCL_Vertices = null;

        /// <summary>
        /// Builds the path by plain string concatenation, so the Executable folder entry must
        /// already end with a path separator. A second call replaces the earlier font object.
        /// </summary>
        public static void LoadAssets()
        {
            OpenSans = new VectorFont(ApplicationData.Folders["Executable"] + "Resources\\OpenSans.bin");
        }
        /// <summary>
        /// Must run before any member that uses device. CompileEffects catches its own failures, so
        /// the message box appears only when GenerateTestBuffers or GenerateLegendBG throws. If the
        /// SHP_ effect failed to load, SHP_RenderPoints2D is null, GenerateTestBuffers throws as a
        /// result, and GenerateLegendBG is skipped.
        /// </summary>
        public static void Initialize(SlimDX.Direct3D11.Device gpu)
        {
            device = gpu;

            MRMSGeometry = new Dictionary<string, MeshDatasetGeometry>();

            try
            {
                CompileEffects();
                GenerateTestBuffers();
                GenerateLegendBG();
            }
            catch(Exception)
            {
                // After the message, the method returns normally with whatever fields were set
                // before the failure, so the caller cannot tell from the return that setup stopped
                // early.
                MessageBox.Show("An error occurred when initializing the renderer. Either SlimDX is not installed or this computer's graphics hardware does not support guru2.");
            }
        }
        /// <summary>
        /// Calls Rerender on the control of each registered surface. With an empty RenderSurfaces
        /// list nothing happens, and Count is read again on each loop pass.
        /// </summary>
        public static void RerenderAll()
        {
            for(int i = 0; i < RenderSurfaces.Count; i++)
            {
                RenderSurfaces[i].control.Rerender();
            }
        }
        /// <summary>
        /// Same index walk as RerenderAll, but it calls ForceRerender instead of Rerender on each
        /// surface's control.
        /// </summary>
        public static void ForceRerenderAll()
        {
            for(int i = 0; i < RenderSurfaces.Count; i++)
            {
                RenderSurfaces[i].control.ForceRerender();
            }
        }
        /// <summary>
        /// Loads the effects in the order SHP_, TXT_, DAT_, PLT_, each in the same two stages. The
        /// first compiles fx_5_0 from embedded source text and writes the bytecode to the Root
        /// folder. The second loads an embedded precompiled file if no bytecode came out, then
        /// creates the Effect and binds every handle. Each stage has its own try, so a failure in
        /// one effect does not stop the next from loading.
        /// </summary>
        static void CompileEffects()
        {
            // SHP_Buffer starts null here, and the other three are set to null just before their
            // compile try, so the null check in each second stage tells whether compiling from
            // source produced bytecode.
            SlimDX.D3DCompiler.ShaderBytecode SHP_Buffer = null;
            SlimDX.D3DCompiler.ShaderBytecode TXT_Buffer;
            SlimDX.D3DCompiler.ShaderBytecode DAT_Buffer;
            SlimDX.D3DCompiler.ShaderBytecode PLT_Buffer;

            try
            {
                // The compiled result is assigned before the file is written. If compiling
                // succeeds but writing GIS.fx fails, the catch below still leaves the compiled
                // bytecode in SHP_Buffer for the second stage.
                SHP_Buffer = SlimDX.D3DCompiler.ShaderBytecode.Compile(Program.GetResourceFileText("GURU2.Rendering.Shaders.SHPShader.fx"), null, "fx_5_0", SlimDX.D3DCompiler.ShaderFlags.None, SlimDX.D3DCompiler.EffectFlags.None);
                // The MemoryStream is sized to the bytecode length, so copying the data in needs
                // no reallocation.
                MemoryStream ms = new MemoryStream((int)SHP_Buffer.Data.Length);
                SHP_Buffer.Data.CopyTo(ms);
                // CopyTo leaves the MemoryStream positioned at its end, and without this rewind
                // the copy into the file would write zero bytes.
                ms.Position = 0;
                // FileMode.Create overwrites any existing GIS.fx. The name matches the embedded
                // GURU2.Rendering.Shaders.GIS.fx resource that is used as the fallback below.
                FileStream fs = new FileStream(ApplicationData.Folders["Root"] + "GIS.fx", FileMode.Create);
                ms.CopyTo(fs);
                ms.Close();
                fs.Close();
                Program.Print(System.Drawing.Color.LawnGreen, "D3D", "GIS shader compiled from code.");
            }
            catch (Exception)
            {

            }
            // Second stage. An exception anywhere in this block stops it at that point and leaves
            // every later SHP_ field null, and the message and stack trace are printed in red.
            try
            {
                // Reached with a null buffer only when compiling from source threw. The DataStream
                // wraps the embedded bytes as readable and not writable.
                if(SHP_Buffer == null)
                    SHP_Buffer = new SlimDX.D3DCompiler.ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.GIS.fx"), true, false));

                SHP_Effect = new SlimDX.Direct3D11.Effect(device, SHP_Buffer);
                
                SHP_RenderPoints2D = SHP_Effect.GetTechniqueByName("RenderPoints2D");
                SHP_RenderPoints3D = SHP_Effect.GetTechniqueByName("RenderPoints3D");
                SHP_RenderPoints2DT = SHP_Effect.GetTechniqueByName("RenderPoints2DT");
                SHP_RenderPoints3DT = SHP_Effect.GetTechniqueByName("RenderPoints3DT");
                SHP_RenderPoints3DT_RHI = SHP_Effect.GetTechniqueByName("RenderPoints3DT_RHI");
                SHP_RenderPoints3DTFlash = SHP_Effect.GetTechniqueByName("RenderPoints3DTFlash");
                SHP_RenderPoints3DTFlash_RHI = SHP_Effect.GetTechniqueByName("RenderPoints3DTFlash_RHI");
                SHP_RenderLines = SHP_Effect.GetTechniqueByName("RenderLines");
                SHP_RenderLinesStyled = SHP_Effect.GetTechniqueByName("RenderLinesStyled");
                SHP_RenderLinesStyledID = SHP_Effect.GetTechniqueByName("RenderLinesStyledID");
                SHP_RenderLines2DT = SHP_Effect.GetTechniqueByName("RenderLines2DT");
                SHP_RenderLines2DT_Winsond = SHP_Effect.GetTechniqueByName("RenderLines2DT_Winsond");
                SHP_RenderFill = SHP_Effect.GetTechniqueByName("RenderFill");
                SHP_RenderFill2DT = SHP_Effect.GetTechniqueByName("RenderFill2DT");
                
                // Each lookup uses the exact variable name in the shader, so renaming a shader
                // variable requires changing the string here as well.
                SHP_InverseCanvasHalfWidth = SHP_Effect.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                SHP_InverseCanvasHalfHeight = SHP_Effect.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                SHP_DrawDepth = SHP_Effect.GetVariableByName("DrawDepth").AsScalar();
                SHP_XHalfLineWidth = SHP_Effect.GetVariableByName("XHalfLineWidth").AsScalar();
                SHP_YHalfLineWidth = SHP_Effect.GetVariableByName("YHalfLineWidth").AsScalar();
                SHP_SP0 = SHP_Effect.GetVariableByName("SP0").AsScalar();
                SHP_SP1 = SHP_Effect.GetVariableByName("SP1").AsScalar();
                SHP_RLon = SHP_Effect.GetVariableByName("RLon").AsScalar();
                SHP_p0 = SHP_Effect.GetVariableByName("p0").AsScalar();
                SHP_F = SHP_Effect.GetVariableByName("F").AsScalar();
                SHP_n = SHP_Effect.GetVariableByName("n").AsScalar();
                SHP_CacheHeight = SHP_Effect.GetVariableByName("CacheHeight").AsScalar();
                SHP_CacheSouth = SHP_Effect.GetVariableByName("CacheSouth").AsScalar();
                SHP_CacheNorth = SHP_Effect.GetVariableByName("CacheNorth").AsScalar();
                SHP_CacheCenter = SHP_Effect.GetVariableByName("CacheCenter").AsScalar();
                SHP_Cache = SHP_Effect.GetVariableByName("Cache").AsResource();

                SHP_A = SHP_Effect.GetVariableByName("A").AsScalar();
                SHP_R = SHP_Effect.GetVariableByName("R").AsScalar();
                SHP_G = SHP_Effect.GetVariableByName("G").AsScalar();
                SHP_B = SHP_Effect.GetVariableByName("B").AsScalar();

                SHP_SelectedIndex = SHP_Effect.GetVariableByName("SelectedIndex").AsScalar();
                SHP_CurrentTime = SHP_Effect.GetVariableByName("CurrentTime").AsScalar();
                SHP_TemporalFilterMode = SHP_Effect.GetVariableByName("TemporalFilterMode").AsScalar();
                SHP_DisableMembership = SHP_Effect.GetVariableByName("DisableMembership").AsScalar();
                SHP_FilterVisibility = SHP_Effect.GetVariableByName("FilterVisibility").AsScalar();

                SHP_DPIScale = SHP_Effect.GetVariableByName("DPIScale").AsScalar();
                SHP_TextureWidth = SHP_Effect.GetVariableByName("TextureWidth").AsScalar();
                SHP_TextureHeight = SHP_Effect.GetVariableByName("TextureHeight").AsScalar();
                SHP_GeographicScale = SHP_Effect.GetVariableByName("GeographicScale").AsScalar();
                SHP_Visibility = SHP_Effect.GetVariableByName("Visibility").AsResource();
                SHP_Membership = SHP_Effect.GetVariableByName("Membership").AsResource();
                SHP_StyleData = SHP_Effect.GetVariableByName("StyleData").AsResource();

                SHP_RHIRadarLat = SHP_Effect.GetVariableByName("RHIRadarLat").AsScalar();
                SHP_RHIRadarLon = SHP_Effect.GetVariableByName("RHIRadarLon").AsScalar();
                SHP_RHIRadarAzi = SHP_Effect.GetVariableByName("RHIRadarAzi").AsScalar();
                SHP_RHIRange = SHP_Effect.GetVariableByName("RHIRange").AsScalar();
                SHP_RHITolerance = SHP_Effect.GetVariableByName("RHITolerance").AsScalar();
                
                SHP_CenterX = SHP_Effect.GetVariableByName("CenterX").AsScalar();
                SHP_CenterY = SHP_Effect.GetVariableByName("CenterY").AsScalar();

                // 12-byte vertex: signed int2 LATLON at offset 0 and uint ID at offset 8.
                // GenerateTestBuffers repeats the same format for BOU_Layout.
                InputElement[] elements0 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("ID", 0, Format.R32_UInt, 8, 0)
                };
                // 13-byte vertex: the elements0 fields plus a one-byte STYLE at offset 12.
                InputElement[] elements1 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("ID", 0, Format.R32_UInt, 8, 0),
                    new InputElement("STYLE", 0, Format.R8_UInt, 12, 0)
                };
                InputElement[] elements2 = new InputElement[]
                {
                    new InputElement("POSITION", 0, Format.R32G32_Float, 0, 0),
                    new InputElement("ID", 0, Format.R32_UInt, 8, 0)
                };
                // 20-byte vertex: LATLON and ID, then signed UNIXTIME at 12 and signed DURATION at
                // 16.
                InputElement[] elements3 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("ID", 0, Format.R32_UInt, 8, 0),
                    new InputElement("UNIXTIME", 0, Format.R32_SInt, 12, 0),
                    new InputElement("DURATION", 0, Format.R32_SInt, 16, 0)
                };
                // 24-byte vertex. The float ALTITUDE at 8 moves ID to 12 and the two time fields
                // to 16 and 20, so these offsets differ from elements3 for the same semantic
                // names.
                InputElement[] elements4 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("ALTITUDE", 0, Format.R32_Float, 8, 0),
                    new InputElement("ID", 0, Format.R32_UInt, 12, 0),
                    new InputElement("UNIXTIME", 0, Format.R32_SInt, 16, 0),
                    new InputElement("DURATION", 0, Format.R32_SInt, 20, 0)
                };
                // 32-byte vertex: the elements4 fields plus uint SUBID at 24 and float SUBTIME at
                // 28.
                InputElement[] elements5 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("ALTITUDE", 0, Format.R32_Float, 8, 0),
                    new InputElement("ID", 0, Format.R32_UInt, 12, 0),
                    new InputElement("UNIXTIME", 0, Format.R32_SInt, 16, 0),
                    new InputElement("DURATION", 0, Format.R32_SInt, 20, 0),
                    new InputElement("SUBID", 0, Format.R32_UInt, 24, 0),
                    new InputElement("SUBTIME", 0, Format.R32_Float, 28, 0)
                };
                // Each layout is checked only against pass 0 of the technique named here. Any
                // other technique drawn with the same layout needs a vertex input signature
                // compatible with these elements.
                EffectPassDescription passDescription = SHP_RenderLines.GetPassByIndex(0).Description;
                SHP_InputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription.Signature, elements0);

                EffectPassDescription passDescriptionS = SHP_RenderLinesStyled.GetPassByIndex(0).Description;
                SHP_InputLayoutStyled = new SlimDX.Direct3D11.InputLayout(device, passDescriptionS.Signature, elements1);

                EffectPassDescription passDescriptionT = SHP_RenderPoints2DT.GetPassByIndex(0).Description;
                SHP_InputLayoutTemporal = new SlimDX.Direct3D11.InputLayout(device, passDescriptionT.Signature, elements3);

                EffectPassDescription passDescription3T = SHP_RenderPoints3DT.GetPassByIndex(0).Description;
                SHP_InputLayout3DTemporal = new SlimDX.Direct3D11.InputLayout(device, passDescription3T.Signature, elements4);

                EffectPassDescription passDescription3TF = SHP_RenderPoints3DTFlash.GetPassByIndex(0).Description;
                SHP_InputLayout3DTemporalFlash = new SlimDX.Direct3D11.InputLayout(device, passDescription3TF.Signature, elements5);
            }
            catch (Exception ex)
            {
                Program.Print(System.Drawing.Color.Red, "D3D", ex.Message + "\n" + ex.StackTrace);
            }

            TXT_Buffer = null;
            try
            {
                // Same compile, save and fallback pattern as the SHP_ effect, saving Text.fx and
                // falling back to the embedded resource of that name.
                TXT_Buffer = SlimDX.D3DCompiler.ShaderBytecode.Compile(Program.GetResourceFileText("GURU2.Rendering.Shaders.TXTShader.fx"), null, "fx_5_0", SlimDX.D3DCompiler.ShaderFlags.None, SlimDX.D3DCompiler.EffectFlags.None);
                MemoryStream ms = new MemoryStream((int)TXT_Buffer.Data.Length);
                TXT_Buffer.Data.CopyTo(ms);
                ms.Position = 0;
                FileStream fs = new FileStream(ApplicationData.Folders["Root"] + "Text.fx", FileMode.Create);
                ms.CopyTo(fs);
                ms.Close();
                fs.Close();
                Program.Print(System.Drawing.Color.LawnGreen, "D3D", "Text shader compiled from code.");
            }
            catch (Exception)
            {

            }
            try
            {
                // Unlike the SHP_ second stage, failures in this block are caught without
                // printing, so a TXT_ field left null by an exception only shows up when it is
                // later used.
                if (TXT_Buffer == null)
                    TXT_Buffer = new SlimDX.D3DCompiler.ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Text.fx"), true, false));

                TXT_Effect = new SlimDX.Direct3D11.Effect(device, TXT_Buffer);

                // Created before any technique lookup, so it exists even if a later lookup in this
                // block throws.
                TXT_StreamBuffer = new SlimDX.Direct3D11.Buffer(device, new BufferDescription(10000000, ResourceUsage.Default, BindFlags.StreamOutput, CpuAccessFlags.None, ResourceOptionFlags.None, 32));


                TXT_RenderStaticText = TXT_Effect.GetTechniqueByName("RenderStaticText");
                TXT_RenderStaticRect = TXT_Effect.GetTechniqueByName("RenderStaticRect");
                TXT_RenderGeographicalText = TXT_Effect.GetTechniqueByName("RenderGeographicalText");
                TXT_RenderGeographicalTextTemporal = TXT_Effect.GetTechniqueByName("RenderGeographicalTextTemporal");
                TXT_RenderGeographicalTextDots = TXT_Effect.GetTechniqueByName("RenderGeographicalTextDots");
                TXT_RenderGeographicalEllipseSB = TXT_Effect.GetTechniqueByName("RenderGeographicalEllipseSB");
                TXT_ExpandLinePrimitives = TXT_Effect.GetTechniqueByName("ExpandStreamBufferLines");
                TXT_RenderGeographicalEllipseFill = TXT_Effect.GetTechniqueByName("RenderGeographicalEllipseFill");
                TXT_RenderTicks = TXT_Effect.GetTechniqueByName("RenderTicks");

                TXT_InverseCanvasHalfWidth = TXT_Effect.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                TXT_InverseCanvasHalfHeight = TXT_Effect.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                TXT_DrawDepth = TXT_Effect.GetVariableByName("DrawDepth").AsScalar();
                TXT_SP0 = TXT_Effect.GetVariableByName("SP0").AsScalar();
                TXT_SP1 = TXT_Effect.GetVariableByName("SP1").AsScalar();
                TXT_RLon = TXT_Effect.GetVariableByName("RLon").AsScalar();
                TXT_p0 = TXT_Effect.GetVariableByName("p0").AsScalar();
                TXT_F = TXT_Effect.GetVariableByName("F").AsScalar();
                TXT_n = TXT_Effect.GetVariableByName("n").AsScalar();
                TXT_CacheHeight = TXT_Effect.GetVariableByName("CacheHeight").AsScalar();
                TXT_CacheSouth = TXT_Effect.GetVariableByName("CacheSouth").AsScalar();
                TXT_CacheNorth = TXT_Effect.GetVariableByName("CacheNorth").AsScalar();
                TXT_CacheCenter = TXT_Effect.GetVariableByName("CacheCenter").AsScalar();
                TXT_Cache = TXT_Effect.GetVariableByName("Cache").AsResource();

                TXT_FillColor = TXT_Effect.GetVariableByName("FillColor").AsVector();
                TXT_BorderColor = TXT_Effect.GetVariableByName("BorderColor").AsVector();
                TXT_EdgeThreshold = TXT_Effect.GetVariableByName("EdgeThreshold").AsScalar();
                TXT_OutsideBorder = TXT_Effect.GetVariableByName("OutsideBorder").AsScalar();
                TXT_PtScaleX = TXT_Effect.GetVariableByName("PtScaleX").AsScalar();
                TXT_PtScaleY = TXT_Effect.GetVariableByName("PtScaleY").AsScalar();
                TXT_DotSizeX = TXT_Effect.GetVariableByName("DotSizeX").AsScalar();
                TXT_DotSizeY = TXT_Effect.GetVariableByName("DotSizeY").AsScalar();
                TXT_FilterVisibility = TXT_Effect.GetVariableByName("FilterVisibility").AsScalar();

                TXT_Visibility = TXT_Effect.GetVariableByName("Visibility").AsResource();
                TXT_VertexOffsets = TXT_Effect.GetVariableByName("VertexOffsets").AsResource();
                TXT_TextureCoordinates = TXT_Effect.GetVariableByName("TextureCoordinates").AsResource();
                TXT_SDFData = TXT_Effect.GetVariableByName("SDFData").AsResource();

                TXT_RestrictOriginX = TXT_Effect.GetVariableByName("RestrictOriginX").AsScalar();
                TXT_RestrictOriginY = TXT_Effect.GetVariableByName("RestrictOriginY").AsScalar();
                TXT_MinX = TXT_Effect.GetVariableByName("MinX").AsScalar();
                TXT_MinY = TXT_Effect.GetVariableByName("MinY").AsScalar();
                TXT_MaxX = TXT_Effect.GetVariableByName("MaxX").AsScalar();
                TXT_MaxY = TXT_Effect.GetVariableByName("MaxY").AsScalar();;
                TXT_CurrentTime = TXT_Effect.GetVariableByName("CurrentTime").AsScalar();
                TXT_ReductionDivisor = TXT_Effect.GetVariableByName("ReductionDivisor").AsScalar();
                TXT_TickSpacing = TXT_Effect.GetVariableByName("TickSpacing").AsScalar();
                TXT_TickSize = TXT_Effect.GetVariableByName("TickSize").AsScalar();
                TXT_TickWeight = TXT_Effect.GetVariableByName("TickWeight").AsScalar();
                TXT_TickColor = TXT_Effect.GetVariableByName("TickColor").AsVector();

                TXT_LineWeight = TXT_Effect.GetVariableByName("LineWeight").AsScalar();
                TXT_MetersPerPoint = TXT_Effect.GetVariableByName("MetersPerPoint").AsScalar();

                // 32-byte geographical text vertex: int2 LATLON, float2 OFFSET, the 16-bit signed
                // SCALER and STRPOS at 16 and 18, then CHARID, ROTATE and LBLIDX at 20, 24 and 28.
                InputElement[] elements0 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0), 
                    new InputElement("OFFSET", 0, Format.R32G32_Float, 8, 0),
                    new InputElement("SCALER", 0, Format.R16_SInt, 16, 0),
                    new InputElement("STRPOS", 0, Format.R16_SInt, 18, 0),
                    new InputElement("CHARID", 0, Format.R32_SInt, 20, 0),
                    new InputElement("ROTATE", 0, Format.R32_Float, 24, 0),
                    new InputElement("LBLIDX", 0, Format.R32_SInt, 28, 0)
                };
                // 40-byte temporal text vertex: the elements0 fields followed by UNIXTIME at 32
                // and DURATION at 36. These are R32_UInt here, while the SHP_ temporal layouts use
                // R32_SInt for the same names.
                InputElement[] elements1 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("OFFSET", 0, Format.R32G32_Float, 8, 0),
                    new InputElement("SCALER", 0, Format.R16_SInt, 16, 0),
                    new InputElement("STRPOS", 0, Format.R16_SInt, 18, 0),
                    new InputElement("CHARID", 0, Format.R32_SInt, 20, 0),
                    new InputElement("ROTATE", 0, Format.R32_Float, 24, 0),
                    new InputElement("LBLIDX", 0, Format.R32_SInt, 28, 0),
                    new InputElement("UNIXTIME", 0, Format.R32_UInt, 32, 0),
                    new InputElement("DURATION", 0, Format.R32_UInt, 36, 0)
                };
                // Same 32-byte layout as elements0, with a float2 ORIGIN in place of the int2
                // LATLON.
                InputElement[] elements2 = new InputElement[]
                {
                    new InputElement("ORIGIN", 0, Format.R32G32_Float, 0, 0),
                    new InputElement("OFFSET", 0, Format.R32G32_Float, 8, 0),
                    new InputElement("SCALER", 0, Format.R16_SInt, 16, 0),
                    new InputElement("STRPOS", 0, Format.R16_SInt, 18, 0),
                    new InputElement("CHARID", 0, Format.R32_SInt, 20, 0),
                    new InputElement("ROTATE", 0, Format.R32_Float, 24, 0),
                    new InputElement("LBLIDX", 0, Format.R32_SInt, 28, 0)
                };
                // 48-byte rectangle vertex: four float2 fields at 0, 8, 16 and 24, then a float4
                // RCOLOR at 32. DAT_RectInputLayout is built from an identical array.
                InputElement[] elements3 = new InputElement[]
                {
                    new InputElement("ORIGIN", 0, Format.R32G32_Float, 0, 0),
                    new InputElement("OFFSET", 0, Format.R32G32_Float, 8, 0),
                    new InputElement("RECTSZ", 0, Format.R32G32_Float, 16, 0),
                    new InputElement("SZOFST", 0, Format.R32G32_Float, 24, 0),
                    new InputElement("RCOLOR", 0, Format.R32G32B32A32_Float, 32, 0)
                };
                // 64-byte ellipse vertex made of nine 4-byte or 8-byte fields, ending with the
                // float4 SHPCOLOR at offset 48.
                InputElement[] elements4 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0),
                    new InputElement("RADIUS", 0, Format.R32G32_Float, 8, 0),
                    new InputElement("RADFAC", 0, Format.R32G32_Float, 16, 0),
                    new InputElement("INITANG", 0, Format.R32_Float, 24, 0),
                    new InputElement("NUMSTEPS", 0, Format.R32_SInt, 28, 0),
                    new InputElement("STEPSIZE", 0, Format.R32_Float, 32, 0),
                    new InputElement("ROTANG", 0, Format.R32_Float, 36, 0),
                    new InputElement("UNIXTIME", 0, Format.R32_UInt, 40, 0),
                    new InputElement("DURATION", 0, Format.R32_UInt, 44, 0),
                    new InputElement("SHPCOLOR", 0, Format.R32G32B32A32_Float, 48, 0)
                };
                // 32 bytes: float4 POSITION and float4 COLOR, matching the stride of 32 given to
                // TXT_StreamBuffer.
                InputElement[] elements5 = new InputElement[]
                {
                    new InputElement("POSITION", 0, Format.R32G32B32A32_Float, 0, 0),
                    new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 16, 0)
                };
                // 8-byte vertex of one int2, which is exactly the format GenerateTestBuffers
                // writes into TIX_Stream.
                InputElement[] elements6 = new InputElement[]
                {
                    new InputElement("POSITION", 0, Format.R32G32_SInt, 0, 0),
                };

                EffectPassDescription passDescription = TXT_RenderGeographicalText.GetPassByIndex(0).Description;
                TXT_GeographicalInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription.Signature, elements0);

                EffectPassDescription passDescriptionTemporal = TXT_RenderGeographicalTextTemporal.GetPassByIndex(0).Description;
                TXT_GeographicalTemporalInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescriptionTemporal.Signature, elements1);

                EffectPassDescription passDescription2 = TXT_RenderStaticText.GetPassByIndex(0).Description;
                TXT_StaticInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription2.Signature, elements2);

                EffectPassDescription passDescription3 = TXT_RenderStaticRect.GetPassByIndex(0).Description;
                TXT_StaticRectInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription3.Signature, elements3);

                EffectPassDescription passDescription4 = TXT_RenderGeographicalEllipseSB.GetPassByIndex(0).Description;
                TXT_GeographicalEllipseInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription4.Signature, elements4);

                EffectPassDescription passDescription5 = TXT_ExpandLinePrimitives.GetPassByIndex(0).Description;
                TXT_LinePrimitiveInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription5.Signature, elements5);

                EffectPassDescription passDescription6 = TXT_RenderTicks.GetPassByIndex(0).Description;
                TXT_TickLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription6.Signature, elements6);
            }
            catch (Exception)
            {

            }

            //DATA RENDERING
            DAT_Buffer = null;
            // The DAT_ effect is loaded the same way, saving Data.fx. Exceptions in its second
            // stage are printed in red, like the SHP_ ones.
            try
            {
                DAT_Buffer = SlimDX.D3DCompiler.ShaderBytecode.Compile(Program.GetResourceFileText("GURU2.Rendering.Shaders.DATShader.fx"), null, "fx_5_0", SlimDX.D3DCompiler.ShaderFlags.None, SlimDX.D3DCompiler.EffectFlags.None);
                MemoryStream ms = new MemoryStream((int)DAT_Buffer.Data.Length);
                DAT_Buffer.Data.CopyTo(ms);
                ms.Position = 0;
                FileStream fs = new FileStream(ApplicationData.Folders["Root"] + "Data.fx", FileMode.Create);
                ms.CopyTo(fs);
                ms.Close();
                fs.Close();
                Program.Print(System.Drawing.Color.LawnGreen, "D3D", "Data shader compiled from code.");
            }
            catch (Exception)
            {

            }
            try
            {
                if (DAT_Buffer == null)
                    DAT_Buffer = new SlimDX.D3DCompiler.ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Data.fx"), true, false));

                DAT_Effect = new SlimDX.Direct3D11.Effect(device, DAT_Buffer);

                DAT_RenderPaletteLegend = DAT_Effect.GetTechniqueByName("RenderPaletteLegend");
                DAT_RenderPaletteLegendBackground = DAT_Effect.GetTechniqueByName("RenderPaletteLegendBackground");
                DAT_RenderGeographicalMeshPalette = DAT_Effect.GetTechniqueByName("RenderMeshPalette");
                DAT_RenderCartesianMeshPalette = DAT_Effect.GetTechniqueByName("RenderCartesianMeshPalette");
                DAT_RenderCartesianMeshRGB = DAT_Effect.GetTechniqueByName("RenderCartesianMeshRGB");
                DAT_RenderGeographicalMeshRGB = DAT_Effect.GetTechniqueByName("RenderMeshRGB");
                DAT_RenderGeographicalMeshRG = DAT_Effect.GetTechniqueByName("RenderMeshRG");
                DAT_RenderGeographicalMeshPalette_Textured = DAT_Effect.GetTechniqueByName("RenderMeshPalette_Textured");
                DAT_RenderGeographicalHexagonalMeshPalette = DAT_Effect.GetTechniqueByName("RenderHexagonMeshPalette_Textured");
                DAT_RenderGeographicalMeshRGB_Textured = DAT_Effect.GetTechniqueByName("RenderMeshRGB_Textured");
                DAT_RenderGeographicalMeshRGBV_Textured = DAT_Effect.GetTechniqueByName("RenderMeshRGBV_Textured");

                DAT_InverseCanvasHalfWidth = DAT_Effect.GetVariableByName("InverseCanvasHalfWidth").AsScalar();
                DAT_InverseCanvasHalfHeight = DAT_Effect.GetVariableByName("InverseCanvasHalfHeight").AsScalar();
                DAT_DrawDepth = DAT_Effect.GetVariableByName("DrawDepth").AsScalar();
                DAT_XHalfLineWidth = DAT_Effect.GetVariableByName("XHalfLineWidth").AsScalar();
                DAT_YHalfLineWidth = DAT_Effect.GetVariableByName("YHalfLineWidth").AsScalar();
                DAT_SP0 = DAT_Effect.GetVariableByName("SP0").AsScalar();
                DAT_SP1 = DAT_Effect.GetVariableByName("SP1").AsScalar();
                DAT_RLon = DAT_Effect.GetVariableByName("RLon").AsScalar();
                DAT_p0 = DAT_Effect.GetVariableByName("p0").AsScalar();
                DAT_F = DAT_Effect.GetVariableByName("F").AsScalar();
                DAT_n = DAT_Effect.GetVariableByName("n").AsScalar();
                DAT_CacheHeight = DAT_Effect.GetVariableByName("CacheHeight").AsScalar();
                DAT_CacheSouth = DAT_Effect.GetVariableByName("CacheSouth").AsScalar();
                DAT_CacheNorth = DAT_Effect.GetVariableByName("CacheNorth").AsScalar();
                DAT_CacheCenter = DAT_Effect.GetVariableByName("CacheCenter").AsScalar();
                DAT_Cache = DAT_Effect.GetVariableByName("RhoCache").AsResource();

                DAT_TrigCached = DAT_Effect.GetVariableByName("TrigCached").AsScalar();
                DAT_CacheBound = DAT_Effect.GetVariableByName("CacheBound").AsScalar();
                DAT_CacheFactor = DAT_Effect.GetVariableByName("CacheFactor").AsScalar();
                DAT_SinCache = DAT_Effect.GetVariableByName("SinCache").AsResource();
                DAT_CosCache = DAT_Effect.GetVariableByName("CosCache").AsResource();

                DAT_RF = DAT_Effect.GetVariableByName("RF").AsScalar();
                DAT_NoData = DAT_Effect.GetVariableByName("NoData").AsScalar();
                DAT_TextureGates = DAT_Effect.GetVariableByName("TextureGates").AsScalar();
                DAT_TextureRays = DAT_Effect.GetVariableByName("TextureRays").AsScalar();
                DAT_RotatesClockwise = DAT_Effect.GetVariableByName("RotatesClockwise").AsScalar();

                DAT_FilterActive = DAT_Effect.GetVariableByName("FilterActive").AsScalar();
                DAT_FilterValue = DAT_Effect.GetVariableByName("FilterValue").AsScalar();
                DAT_FilterComparison = DAT_Effect.GetVariableByName("FilterComparison").AsScalar();

                DAT_valueData = DAT_Effect.GetVariableByName("valueData").AsResource();
                DAT_filterData = DAT_Effect.GetVariableByName("filterData").AsResource();
                DAT_NextAdjacency = DAT_Effect.GetVariableByName("NextAdjacency").AsResource();
                DAT_PrevAdjacency = DAT_Effect.GetVariableByName("PrevAdjacency").AsResource();
                DAT_Nyquist = DAT_Effect.GetVariableByName("Nyquist").AsScalar();

                DAT_nSteps = DAT_Effect.GetVariableByName("nSteps").AsScalar();
                DAT_ColorSteps = DAT_Effect.GetVariableByName("ColorSteps").AsResource();
                DAT_Smooth = DAT_Effect.GetVariableByName("Smooth").AsScalar();
                DAT_PtScaleX = DAT_Effect.GetVariableByName("PtScaleX").AsScalar();
                DAT_PtScaleY = DAT_Effect.GetVariableByName("PtScaleY").AsScalar();
                DAT_CenterX = DAT_Effect.GetVariableByName("CenterX").AsScalar();
                DAT_CenterY = DAT_Effect.GetVariableByName("CenterY").AsScalar();

                DAT_UserScaler = DAT_Effect.GetVariableByName("UserScaler").AsScalar();
                DAT_UserOffset = DAT_Effect.GetVariableByName("UserOffset").AsScalar();

                DAT_Scaler = DAT_Effect.GetVariableByName("Scaler").AsScalar();
                DAT_Offset = DAT_Effect.GetVariableByName("Offset").AsScalar();

                DAT_EnableRGB = DAT_Effect.GetVariableByName("EnableRGB").AsScalar();
                DAT_RData = DAT_Effect.GetVariableByName("RData").AsResource();
                DAT_GData = DAT_Effect.GetVariableByName("GData").AsResource();
                DAT_BData = DAT_Effect.GetVariableByName("BData").AsResource();

                DAT_MosaicRestrict = DAT_Effect.GetVariableByName("MosaicRestrict").AsScalar();
                DAT_MosaicMaxGates = DAT_Effect.GetVariableByName("MosaicMaxRange").AsResource();

                DAT_SweepRestrict = DAT_Effect.GetVariableByName("SweepRestrict").AsScalar();
                DAT_SweepMaxGates = DAT_Effect.GetVariableByName("SweepMaxGates").AsScalar();

                // 16-byte vertex, int2 LATLON plus float2 DCOORD, used for DAT_InputLayout.
                InputElement[] elements = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0
                    ), 
                    new InputElement("DCOORD", 0, Format.R32G32_Float, 8, 0
                    )
                };
                // Differs from elements only in the TCOORD semantic at offset 8, and is used for
                // DAT_InputLayout_Textured.
                InputElement[] elements3 = new InputElement[]
                {
                    new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0
                    ), 
                    new InputElement("TCOORD", 0, Format.R32G32_Float, 8, 0
                    )
                };
                InputElement[] elements4 = new InputElement[]
                {
                    new InputElement("POSITION", 0, Format.R32G32_SInt, 0, 0
                    ), 
                    new InputElement("TCOORD", 0, Format.R32G32_Float, 8, 0
                    )
                };
                InputElement[] elements2 = new InputElement[]
                {
                    new InputElement("ORIGIN", 0, Format.R32G32_Float, 0, 0),
                    new InputElement("OFFSET", 0, Format.R32G32_Float, 8, 0),
                    new InputElement("RECTSZ", 0, Format.R32G32_Float, 16, 0),
                    new InputElement("SZOFST", 0, Format.R32G32_Float, 24, 0),
                    new InputElement("RCOLOR", 0, Format.R32G32B32A32_Float, 32, 0)
                };

                EffectPassDescription passDescription = DAT_RenderGeographicalMeshPalette.GetPassByIndex(0).Description;
                DAT_InputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription.Signature, elements);

                EffectPassDescription passDescription3 = DAT_RenderGeographicalMeshPalette_Textured.GetPassByIndex(0).Description;
                DAT_InputLayout_Textured = new SlimDX.Direct3D11.InputLayout(device, passDescription3.Signature, elements3);

                EffectPassDescription passDescription4 = DAT_RenderCartesianMeshPalette.GetPassByIndex(0).Description;
                DAT_InputLayout_Textured = new SlimDX.Direct3D11.InputLayout(device, passDescription3.Signature, elements3);

                EffectPassDescription passDescription2 = DAT_RenderPaletteLegend.GetPassByIndex(0).Description;
                DAT_RectInputLayout = new SlimDX.Direct3D11.InputLayout(device, passDescription2.Signature, elements2);
            }
            catch (Exception ex)
            {
                Program.Print(System.Drawing.Color.Red, "D3D", ex.Message + "\n" + ex.StackTrace);
            }

            // The PLT_ effect follows the same two stages, saving Plot.fx. Exceptions in its
            // second stage are caught without printing.
            PLT_Buffer = null;
            try
            {
                PLT_Buffer = SlimDX.D3DCompiler.ShaderBytecode.Compile(Program.GetResourceFileText("GURU2.Rendering.Shaders.PLTShader.fx"), null, "fx_5_0", SlimDX.D3DCompiler.ShaderFlags.None, SlimDX.D3DCompiler.EffectFlags.None);
                MemoryStream ms = new MemoryStream((int)PLT_Buffer.Data.Length);
                PLT_Buffer.Data.CopyTo(ms);
                ms.Position = 0;
                FileStream fs = new FileStream(ApplicationData.Folders["Root"] + "Plot.fx", FileMode.Create);
                ms.CopyTo(fs);
                ms.Close();
                fs.Close();
                Program.Print(System.Drawing.Color.LawnGreen, "D3D", "Plotting shader compiled from code.");
            }
            catch (Exception)
            {

            }
            try
            {
                if (PLT_Buffer == null)
                    PLT_Buffer = new SlimDX.D3DCompiler.ShaderBytecode(new DataStream(Program.GetResourceFileBytes("GURU2.Rendering.Shaders.Plot.fx"), true, false));

                PLT_Effect = new SlimDX.Direct3D11.Effect(device, PLT_Buffer);

                PLT_RenderLinesOscilloscope = PLT_Effect.GetTechniqueByName("RenderLinesOscilloscope");
                PLT_RenderLinesSolar = PLT_Effect.GetTechniqueByName("RenderLinesSolar");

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

                // 16-byte pulse vertex: signed ints SEQN, CHAN and SAMP at 0, 4 and 8, then float
                // MAG at 12.
                InputElement[] elements = new InputElement[]
                {
                    new InputElement("SEQN",0,Format.R32_SInt, 0, 0),
                    new InputElement("CHAN",0,Format.R32_SInt, 4, 0),
                    new InputElement("SAMP",0,Format.R32_SInt, 8, 0),
                    new InputElement("MAG", 0,Format.R32_Float, 12, 0),
                };
                // Same 16-byte size as elements, with a float AZIM at offset 8 in place of the int
                // SAMP.
                InputElement[] elements2 = new InputElement[]
                {
                    new InputElement("SEQN",0,Format.R32_SInt, 0, 0),
                    new InputElement("CHAN",0,Format.R32_SInt, 4, 0),
                    new InputElement("AZIM",0,Format.R32_Float, 8, 0),
                    new InputElement("MAG", 0,Format.R32_Float, 12, 0),
                };

                EffectPassDescription passDescription = PLT_RenderLinesOscilloscope.GetPassByIndex(0).Description;
                PLT_PulseInputLayout = new InputLayout(device, passDescription.Signature, elements);

                EffectPassDescription passDescription2 = PLT_RenderLinesSolar.GetPassByIndex(0).Description;
                PLT_SolarInputLayout = new InputLayout(device, passDescription2.Signature, elements2);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Builds two vertex buffers with default usage and no CPU access flags: a single-vertex
        /// BOU_ buffer with its own input layout, and the TIX_ grid. It reads the pass signature of
        /// SHP_RenderPoints2D, so it must run after CompileEffects has set that technique.
        /// </summary>
        static void GenerateTestBuffers()
        {
            // Same 12-byte LATLON plus ID format as the first SHP_ element array.
            InputElement[] bouElements = new InputElement[]{ 
                new InputElement("LATLON", 0, Format.R32G32_SInt, 0, 0), 
                new InputElement("ID", 0, Format.R32_UInt, 8, 0), 
            };

            // The DataStream flags are false, true, meaning not readable and writable. It is sized
            // to 12 bytes, one vertex.
            BOU_Stream = new DataStream(BOU_VertexCount * BOU_VertexSize, false, true);
            // Two signed LATLON ints followed by ID 1 fill the 12 bytes exactly, in the order the
            // layout expects.
            BOU_Stream.Write<int>(-1255925985);
            BOU_Stream.Write<int>(954795090);
            BOU_Stream.Write<uint>((uint)1);
            // The buffer is created from the stream starting at its current position, so the
            // stream is rewound after the writes.
            BOU_Stream.Position = 0L;

            // Size comes from the stream length, 12 bytes, and the stride value is 0 because this
            // is a plain vertex buffer.
            BufferDescription bufferDescription = new BufferDescription((int)BOU_Stream.Length, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            BOU_Vertices = new SlimDX.Direct3D11.Buffer(device, BOU_Stream, bufferDescription);

            EffectPassDescription passDescription = SHP_RenderPoints2D.GetPassByIndex(0).Description;
            BOU_Layout = new InputLayout(device, passDescription.Signature, bouElements);

            // With tickDomain 50, each axis runs from -50 to 50, giving 101 values, so tickSize =
            // 101 × 101 = 10,201 vertices.
            int tickDomain = 50;
            int tickSize = ((2 * tickDomain) + 1) * ((2 * tickDomain) + 1);
            TickCount = tickSize;

            // Eight bytes per vertex for two ints: 10,201 × 8 = 81,608 bytes.
            TIX_Stream = new DataStream((tickSize) * 8, false, true);
            // The outer i is the first int of each pair and changes slowest, giving the order
            // (-50,-50), (-50,-49), …, (-50,50), (-49,-50), …, (50,50). The bound tickDomain + 1
            // makes 50 inclusive.
            for(int i = -tickDomain; i < tickDomain + 1; i++)
            {
                for(int j = -tickDomain; j < tickDomain + 1; j++)
                {
                    TIX_Stream.Write<int>(i);
                    TIX_Stream.Write<int>(j);
                }
            }
            // Rewound for the same reason as BOU_Stream before its buffer is created.
            TIX_Stream.Position = 0L;
            BufferDescription bd2 = new BufferDescription((int)TIX_Stream.Length, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            TIX_Vertices = new SlimDX.Direct3D11.Buffer(device, TIX_Stream, bd2);
        }

        /// <summary>
        /// Builds the fixed overlay shapes for the color bar from App.ColorBarWidth as it stands
        /// when Initialize runs.
        /// </summary>
        static void GenerateLegendBG()
        {
            List<OverlayPrimitiveGeometry> bg = new List<OverlayPrimitiveGeometry>();

            // Across these three and ColorBarGeometry, the width addend plus twice the
            // second-array value is always 20: 8 + 2×6, 6 + 2×7, 2 + 2×9 and 0 + 2×10. In each
            // one, the fourth array's second value is the negative of that same second-array
            // value.
            bg.Add(new OverlayPrimitiveGeometry(new float[] { -1.0f, -1.0f }, new float[] { 6.0f, 6.0f }, new float[] { App.ColorBarWidth + 8, -1.0f }, new float[] { 0f, -6f }, new float[] { 0f, 0f, 0f, 1f }));
            bg.Add(new OverlayPrimitiveGeometry(new float[] { -1.0f, -1.0f }, new float[] { 7.0f, 7.0f }, new float[] { App.ColorBarWidth + 6, -1.0f }, new float[] { 0f, -7f }, new float[] { 1f, 1f, 1f, 1f }));
            bg.Add(new OverlayPrimitiveGeometry(new float[] { -1.0f, -1.0f }, new float[] { 9.0f, 9.0f }, new float[] { App.ColorBarWidth + 2, -1.0f }, new float[] { 0f, -9f }, new float[] { 0f, 0f, 0f, 1f }));
            // The array keeps insertion order, so index 0 is the first black rectangle and index 2
            // the last.
            ColorBarBG = bg.ToArray();

            // The bar rectangle: width App.ColorBarWidth with no addend, second-array value 10,
            // and an all-zero color.
            ColorBarGeometry = new OverlayPrimitiveGeometry(new float[] { -1.0f, -1.0f }, new float[] { 10.0f, 10.0f }, new float[] { App.ColorBarWidth, -1.0f }, new float[] { 0f, -10f }, new float[] { 0f, 0f, 0f, 0f });
        }

        /// <summary>
        /// Applies each pass of T to the immediate context and draws Vertices vertices from vertex
        /// 0 after each, so a two-pass technique draws the same vertices twice. The vertex buffer,
        /// input layout, topology and effect variables must be set before calling, because a
        /// variable changed after a pass is applied does not reach that pass's draw.
        /// </summary>
        public static void ExecuteTechnique(EffectTechnique T, int Vertices)
        {
            for (int i = 0; i < T.Description.PassCount; i++)
            {
                T.GetPassByIndex(i).Apply(device.ImmediateContext);
                device.ImmediateContext.Draw(Vertices, 0); //draw all vertices
            }
        }
        /// <summary>
        /// Indexed counterpart of ExecuteTechnique. It needs an index buffer already bound and,
        /// once per pass, draws Indices indices starting at index 0 with base vertex 0.
        /// </summary>
        public static void ExecuteTechniqueIndexed(EffectTechnique T, int Indices)
        {
            for (int i = 0; i < T.Description.PassCount; i++)
            {
                T.GetPassByIndex(i).Apply(device.ImmediateContext);
                device.ImmediateContext.DrawIndexed(Indices, 0, 0); //draw indexed polygons
            }
        }

        public static void SaveByteRTV(Texture2D tex, string name)
        {
        }
        /// <summary>
        /// Builds a plain-text report of the device's capabilities, one query per line. It requires
        /// Initialize to have stored a device.
        /// </summary>
        public static string GetDeviceInfo()
        {
            string str = "";

            str += "feature_level: " + device.FeatureLevel.ToString() + "\n\n";

            str += "supported_formats\n";
            // CheckFormatSupport returns a set of flags, printed through its ToString, for each of
            // five formats.
            str += "    " + Format.B8G8R8A8_UNorm.ToString() + ": " + device.CheckFormatSupport(Format.B8G8R8A8_UNorm) + "\n\n";
            str += "    " + Format.D32_Float_S8X24_UInt.ToString() + ": " + device.CheckFormatSupport(Format.D32_Float_S8X24_UInt) + "\n\n";
            str += "    " + Format.R32_UInt.ToString() + ": " + device.CheckFormatSupport(Format.R32_UInt) + "\n\n";
            str += "    " + Format.R32_SInt.ToString() + ": " + device.CheckFormatSupport(Format.R32_SInt) + "\n\n";
            str += "    " + Format.R32_Float.ToString() + ": " + device.CheckFormatSupport(Format.R32_Float) + "\n\n";

            // For each of four formats, lists which sample counts among 1, 2, 4, 8 and 16 report
            // more than zero quality levels. For example, if only 1 and 4 qualify for
            // B8G8R8A8_UNorm, the line reads "B8G8R8A8_UNorm: 1 4 " with a trailing space.
            str += "multisample_support\n";
            str += "    " + Format.B8G8R8A8_UNorm.ToString() + ": ";
            // The whole conditional is evaluated before +=, so each line appends either the count
            // and a space or nothing.
            str += device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, 1) > 0 ? "1 " : "";
            str += device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, 2) > 0 ? "2 " : "";
            str += device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, 4) > 0 ? "4 " : "";
            str += device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, 8) > 0 ? "8 " : "";
            str += device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, 16) > 0 ? "16 " : "";
            str += "\n";
            str += "    " + Format.R32_UInt.ToString() + ": ";
            str += device.CheckMultisampleQualityLevels(Format.R32_UInt, 1) > 0 ? "1 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_UInt, 2) > 0 ? "2 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_UInt, 4) > 0 ? "4 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_UInt, 8) > 0 ? "8 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_UInt, 16) > 0 ? "16 " : "";
            str += "\n";
            str += "    " + Format.R32_SInt.ToString() + ": ";
            str += device.CheckMultisampleQualityLevels(Format.R32_SInt, 1) > 0 ? "1 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_SInt, 2) > 0 ? "2 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_SInt, 4) > 0 ? "4 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_SInt, 8) > 0 ? "8 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_SInt, 16) > 0 ? "16 " : "";
            str += "\n";
            str += "    " + Format.R32_Float.ToString() + ": ";
            str += device.CheckMultisampleQualityLevels(Format.R32_Float, 1) > 0 ? "1 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_Float, 2) > 0 ? "2 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_Float, 4) > 0 ? "4 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_Float, 8) > 0 ? "8 " : "";
            str += device.CheckMultisampleQualityLevels(Format.R32_Float, 16) > 0 ? "16 " : "";
            str += "\n";

            str += "compute shader support: " + device.CheckFeatureSupport(Feature.ComputeShaders).ToString() + "\n";
            str += "double support: " + device.CheckFeatureSupport(Feature.Doubles).ToString() + "\n";
            bool A, B;
            // The first out value is reported as concurrent resource creation support and the
            // second as command list support.
            device.CheckThreadingSupport(out A, out B);
            str += "concurrent resource support: " + A.ToString() + "\n";
            str += "command list support: " + B.ToString() + "\n";

            return str;
        }
        public static void Shutdown()
        {
           
        }
    }
}
