// Stand-in for the precompiled GIS effect (fx_5_0 bytecode): the renderer in this build is a stand-in
// (stubs/SlimDX), which loads the effect without reading it. A Direct3D build embeds the compiled effect here.
