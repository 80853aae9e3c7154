/*
 * Immutable width-and-height pair for images that folds any non-positive dimension into a single
 * 0x0 invalid value, with value equality, a matching hash code and a WxH text form.
 */
using System;

namespace Entities.DeviceOriented
{
    public struct ImageSize : IEquatable<ImageSize>
    {

        private const int InvalidWidth = 0;
        private const int InvalidHeight = 0;

        private readonly int _width;
        private readonly int _height;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            return obj is ImageSize && Equals((ImageSize)obj);
        }

        public override int GetHashCode()
        {
            // Width is multiplied by 397 before the XOR, so swapped sizes hash apart: 2x3 gives
            // 794^3=793, while 3x2 gives 1191^2=1189.
            return (_width * 397) ^ _height;
        }

        public ImageSize(int width, int height)
        {
            // If either side is zero or negative, both sides are reset, so new ImageSize(640, -1)
            // equals Invalid rather than keeping 640.
            if(width <= 0 || height <= 0)
            {
                _width = InvalidWidth;
                _height = InvalidHeight;
            }
            else
            {
                _width = width;
                _height = height;
            }
        }

        public int Width { get { return _width; } }
        public int Height { get { return _height; } }

        public static ImageSize Invalid
        {
            get
            {
                return new ImageSize(InvalidWidth, InvalidHeight);
            }
        }

        public static bool operator ==(ImageSize imageSize1, ImageSize imageSize2)
        {
            return imageSize1.Equals(imageSize2);
        }

        public static bool operator !=(ImageSize imageSize1, ImageSize imageSize2)
        {
            return !(imageSize1 == imageSize2);
        }

        public bool Equals(ImageSize other)
        {
            return _width == other._width && _height == other._height;
        }

        public override string ToString()
        {
            // Produces text such as 640x480, and Invalid prints as 0x0.
            return String.Format("{0}x{1}", Width, Height);
        }

    }
}
