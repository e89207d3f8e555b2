namespace MivoBex.Properties
{
    /// <summary>منابع برنامه. لوگو: جای‌نگهدار سفید تا تصویر لوگوی واقعی اضافه شود.</summary>
    internal static class Resources
    {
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
