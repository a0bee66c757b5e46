using System;

namespace AlreZa.Core
{
    // Bakes the art panels of an image into the Upgrade Pack's UV layout.
    public static class AtlasMapper
    {
        // Pixel arrays run row by row from the bottom row up. Each target pixel whose centre lies
        // in target region i takes the nearest pixel at the same relative place in source region
        // i; pixels are copied whole, so their byte order is kept. Pixels in no region stay 0.
        public static uint[] Bake(uint[] source, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, AtlasRegion[] sourceRegions, AtlasRegion[] targetRegions)
        {
            if (sourceRegions.Length != targetRegions.Length) throw new ArgumentException("There are " + sourceRegions.Length + " source regions for " + targetRegions.Length + " target regions.");
            if (source.Length != sourceWidth * sourceHeight) throw new ArgumentException("The source has " + source.Length + " pixels, not " + sourceWidth + " x " + sourceHeight + ".");
            var target = new uint[targetWidth * targetHeight];
            for (int i = 0; i < targetRegions.Length; i++)
            {
                AtlasRegion from = sourceRegions[i], to = targetRegions[i];
                for (int y = 0; y < targetHeight; y++)
                {
                    double v = (y + 0.5) / targetHeight;
                    if (v < to.Y || v >= to.Y + to.Height) continue;
                    int sourceY = Math.Clamp((int)((from.Y + (v - to.Y) / to.Height * from.Height) * sourceHeight), 0, sourceHeight - 1);
                    for (int x = 0; x < targetWidth; x++)
                    {
                        double u = (x + 0.5) / targetWidth;
                        if (u < to.X || u >= to.X + to.Width) continue;
                        int sourceX = Math.Clamp((int)((from.X + (u - to.X) / to.Width * from.Width) * sourceWidth), 0, sourceWidth - 1);
                        target[y * targetWidth + x] = source[sourceY * sourceWidth + sourceX];
                    }
                }
            }
            return target;
        }
    }
}
