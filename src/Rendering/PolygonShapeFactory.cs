namespace GURU2.Rendering
{
    /// <summary>Builds one track polygon: position, radius in points, colour, start time and lifetime in seconds.</summary>
    public delegate PolygonDefinition PolygonShapeFactory(double Latitude, double Longitude, double Radius, System.Drawing.Color Color, uint UnixTime, uint Duration);
}
