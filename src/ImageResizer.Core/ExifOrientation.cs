/*
 * Undoes Exif orientation. Normalize reads the tag with TryGetOrientation, maps values 2 to 8
 * through RotationFor, applies the rotate-flip to a new bitmap and resets the tag to 1. In every
 * other case, including a missing or malformed tag, it returns the source instance itself, so a
 * caller must not dispose both when they are the same object.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageResizer.Core
{
    public static class ExifOrientation
    {
        public const int OrientationTagId = 0x0112;

        public static Bitmap Normalize(Bitmap source)
        {
            PropertyItem item;
            short orientation;
            if (!TryGetOrientation(source, out item, out orientation)) return source;
            if (orientation < 1 || orientation > 8 || orientation == 1) return source;

            var rotation = RotationFor(orientation);
            var normalized = new Bitmap(source);
            normalized.RotateFlip(rotation);

            // PropertyItem has no public constructor, so the item read from the source is reused
            // with its value set to 1 as two little-endian bytes.
            item.Value = new byte[] { 1, 0 };
            normalized.SetPropertyItem(item);
            return normalized;
        }

        private static bool TryGetOrientation(Bitmap image, out PropertyItem item, out short orientation)
        {
            item = null;
            orientation = 0;
            var found = false;
            // GetPropertyItem throws for an absent ID, so the ID list is checked first.
            foreach (var id in image.PropertyIdList)
            {
                if (id == OrientationTagId) { found = true; break; }
            }
            if (!found) return false;

            item = image.GetPropertyItem(OrientationTagId);
            if (item.Value == null || item.Value.Length < 2) return false;
            orientation = (short)(item.Value[0] | (item.Value[1] << 8));
            return true;
        }

        private static RotateFlipType RotationFor(short orientation)
        {
            switch (orientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }
    }
}
