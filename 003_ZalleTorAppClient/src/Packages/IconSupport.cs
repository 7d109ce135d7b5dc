/*
 * Builds the small icon shown for a user package. The image file at the package's icon path is
 * loaded, and icon-format files are first re-read through PNG encoding. Anything larger than 16×16
 * is then scaled down to fit. A missing path or any loading failure yields the built-in
 * application image instead. The public method is the entry point, and the resize helper is used
 * only for the shrinking step.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace ZalleTor.App.Client.Packages
{
    class IconSupport
    {
        public static Image GetImageForPackage(CoreAPI.Packages.UserPackage package)
        {
            Image image = null;
            if (!String.IsNullOrEmpty(package.IconPath))
            {
                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.DebugFormat("Načítám ikonku pro balíček ID = {0} z cesty = {1}", package.PackageId, package.IconPath);

                try
                {
                    byte[] data = File.ReadAllBytes(package.IconPath);
                    // nejprve to bereme jako Image, abychom zjistili formát obrázku
                    image = Image.FromStream(new MemoryStream(data));

                    if (image != null)
                    {
                        // Only Windows icon data takes this extra step; other formats keep the
                        // image decoded directly from the file bytes.
                        if (image.RawFormat.Guid == ImageFormat.Icon.Guid)
                        {
                            // pro ikony zkusime druhy pristup, uloz do pameti a pak nacti z pameti jako PNG
                            // pri uložení PNG nahraje do paměti o správné velikosti, přičemž některé barvy pak chybí - jsou průhledné
                            MemoryStream ms = new MemoryStream(data);
                            image.Save(ms, ImageFormat.Png);
                            ms.Seek(0, SeekOrigin.Begin);
                            image = Image.FromStream(ms);
                        }

                        // Only oversized images are shrunk; smaller ones keep their own size and
                        // are never enlarged.
                        if (image.Width > 16 || image.Height > 16)
                            image = resizeImage(image, new Size(16, 16));
                    }
                }
                catch (Exception x)
                {
                    Logger.Log.Warn("Chyba načítání ikonky pro balíček " + package.Name, x);
                    image = null;
                }
            }

            // The image is still null here when the path was empty or any step above threw, so the
            // caller gets the default application image.
            if (image == null)
                image = Properties.Resources.Aplikace;

            return image;
        }

        private static Image resizeImage(Image imgToResize, Size size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;

            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = ((float)size.Width / (float)sourceWidth);
            nPercentH = ((float)size.Height / (float)sourceHeight);

            // The smaller ratio wins, so both sides fit the box and the aspect ratio is kept. For
            // example, a 32×24 source gives 0.5 and 0.667, so 0.5 is used, producing 16×12.
            if (nPercentH < nPercentW)
                nPercent = nPercentH;
            else
                nPercent = nPercentW;

            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            Bitmap b = new Bitmap(destWidth, destHeight);
            b.MakeTransparent();

            Graphics g = Graphics.FromImage(b);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            g.Dispose();

            return b;
        }
    }
}
