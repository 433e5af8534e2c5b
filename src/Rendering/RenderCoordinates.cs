/*
 * Holds a lower-left X and Y position and a height as doubles.
 */
namespace GURU2.Rendering
{
    public class RenderCoordinates
    {
        public double LLX;
        public double LLY;
        public double Height;
    }
}
