/// <summary>A single glowing particle: position, velocity, radius and life span.</summary>
internal class Ember
{
    public float X;
    public float Y;
    public float Vy;
    public float Vx;
    public float R;
    public float Life;
    public float Max;
    public float Phase;
}
