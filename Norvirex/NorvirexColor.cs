namespace Norvirex
{
    /// <summary>
    /// An RGB colour with channels from 0 to 255. Config is XML-serialized, so it has a
    /// parameterless constructor too.
    /// </summary>
    public class NorvirexColor
    {
        public int red;
        public int green;
        public int blue;

        public NorvirexColor()
        {
        }

        public NorvirexColor(int r, int g, int b)
        {
            red = r;
            green = g;
            blue = b;
        }
    }
}
