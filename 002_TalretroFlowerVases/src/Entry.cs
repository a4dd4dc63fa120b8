namespace Talretro.FlowerVases
{
    /// One kind of flower in a pot, with the settings of its slot, and
    /// how many were put in.
    internal sealed class Entry
    {
        public int Flower;

        /// Which of the kind's models this is; null for the kind's default.
        public string Model;

        /// The colour hue, or NaN for none.
        public float Hue = float.NaN;

        public int Count, Cm, Sz;

        public bool Same(int f, string m, float h, int cm, int sz)
        {
            // Hues within half a unit count as the same. NaN matches only NaN: the Abs test passes
            // for any NaN, and the last test then requires both to be NaN.
            return Flower == f && Model == m && Cm == cm && Sz == sz
                && System.Math.Abs(float.IsNaN(Hue) || float.IsNaN(h) ? 0 : Hue - h) < 0.5f
                && float.IsNaN(Hue) == float.IsNaN(h);
        }
    }
}
