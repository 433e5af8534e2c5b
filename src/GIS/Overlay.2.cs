/*
 * Abstract base holding an overlay's name, file name and time window, which subclasses fill in and
 * render through Draw.
 */
using GURU2.Rendering;

namespace GURU2.GIS
{
    public abstract class Overlay
    {
        public string Name;
        protected string FileName;

        public uint UnixTime;
        public uint Duration;

        protected Overlay() { }

        public abstract void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs);
    }
}
