// Stand-in for the game's TaleWorlds.Library, only what DeflectiveArmor and its example host call; it is not the game.
using System;
using System.Globalization;

namespace TaleWorlds.Library
{
    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public static readonly Vec3 Zero = new Vec3(0f, 0f, 0f);

        public Vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Distance(Vec3 v)
        {
            return (float)Math.Sqrt((x - v.x) * (x - v.x) + (y - v.y) * (y - v.y) + (z - v.z) * (z - v.z));
        }

        public float Normalize()
        {
            float length = Distance(Zero);
            if (length > 0f)
            {
                x /= length;
                y /= length;
                z /= length;
            }
            return length;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
        }
    }

    public struct Mat3
    {
        public Vec3 s;
        public Vec3 f;
        public Vec3 u;

        public static Mat3 Identity
        {
            get { return new Mat3 { s = new Vec3(1f, 0f, 0f), f = new Vec3(0f, 1f, 0f), u = new Vec3(0f, 0f, 1f) }; }
        }

        public Vec3 TransformToParent(Vec3 v)
        {
            return new Vec3(s.x * v.x + f.x * v.y + u.x * v.z, s.y * v.x + f.y * v.y + u.y * v.z, s.z * v.x + f.z * v.y + u.z * v.z);
        }
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;

        public MatrixFrame(Mat3 rotation, Vec3 origin)
        {
            this.rotation = rotation;
            this.origin = origin;
        }

        public MatrixFrame Elevate(float alt)
        {
            origin.z += alt;
            return this;
        }
    }

    public struct Color
    {
        public float Red;
        public float Green;
        public float Blue;
        public float Alpha;

        public Color(float red, float green, float blue, float alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        // 0xAARRGGBB
        public static Color FromUint(uint color)
        {
            return new Color((color >> 16 & 255) / 255f, (color >> 8 & 255) / 255f, (color & 255) / 255f, (color >> 24) / 255f);
        }

        // "#RRGGBBAA"
        public static Color ConvertStringToColor(string color)
        {
            uint rgba = uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            return FromUint(rgba >> 8 | rgba << 24);
        }
    }

    public class InformationMessage
    {
        public string Information { get; private set; }
        public Color Color { get; private set; }

        public InformationMessage(string information)
            : this(information, new Color(1f, 1f, 1f, 1f))
        {
        }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public static class InformationManager
    {
        public static void DisplayMessage(InformationMessage message)
        {
            // In this stub the message is printed to the console, whereas the game shows it in its
            // on-screen message list.
            Console.WriteLine(message.Information);
        }
    }
}
