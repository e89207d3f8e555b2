namespace MivoBex.Properties
{
    /// <summary>منابع برنامه. لوگو: یک آیکون سفید خالی (جای‌نگهدار).</summary>
    internal static class Resources
    {
        /// <summary>
        /// Every get builds a new 64×64 white bitmap, and the caller owns and must dispose it.
        /// </summary>
        internal static Bitmap Icon
        {
            get
            {
                var bmp = new Bitmap(64, 64);
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.White);
                return bmp;
            }
        }
    }
}
