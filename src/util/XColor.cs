using System;

namespace NntpApp.util {
	/// <summary> A portable class to be used directly instead of Color </summary>
	public struct XColor {
		
		/// <summary> The red component of the color ie [ 0;255 </summary>
		public byte R;

		/// <summary> The green component of the color ie [ 0;255 </summary>
		public byte G;

		/// <summary> The blue component of the color ie [ 0;255 </summary>
		public byte B;

		/// <summary> The alpha (transparency) component of the color ie [ 0;255 </summary>
		public byte A;
		
		/// <summary>
		/// Empty differs from every other preset only by its odd channel values, so code tests for
		/// it with ==, not by any flag.
		/// </summary>
		public static readonly XColor
			Black = FromArgb(0, 0, 0),
			White = FromArgb(255, 255, 255),
			DarkBlue = FromArgb(0, 0, 139),
			DarkRed = FromArgb(139, 0, 0),
			DarkGray = FromArgb(169, 169, 169),
			DarkGreen = FromArgb(0, 100, 0),
			GreenGB = FromArgb(17, 128, 29),
			DimGray = FromArgb(105, 105, 105),
			DarkSlateBlue = FromArgb(72, 61, 139),
			Blue = FromArgb(0, 0, 255),
			Transparent = FromArgb(0, 255, 255, 255),
			Empty = FromArgb(0, 1, 2, 3); // XColor.Empty isEmpty so you can make UI to represent unset things
		
    /// <summary>
    /// Inputs h, sl and l are in [0;1]; h is scaled to six sextants, so h of exactly 1.0 gives
    /// sextant 6, matches no case and leaves r, g and b at l.
    /// </summary>
    public static XColor FromHSL(double h, double sl, double l) {
			double v;
			double r,g,b;
			
			r = g = b = l;
			// v is the largest channel; for l 0.5 and sl 1 it is 1.0, and m below becomes 0.
			v = (l <= 0.5) ? (l * (1.0 + sl)) : (l + sl - l * sl);
			if (v > 0) {
				double m;
				double sv;
				int sextant;
				double fract, vsf, mid1, mid2;
				
				m = l + l - v;
				// v is positive here, so the division cannot be by zero.
				sv = (v - m ) / v;
				h *= 6.0;
				sextant = (int)h;
				fract = h - sextant;
				vsf = v * sv * fract;
				mid1 = m + vsf;
				mid2 = v - vsf;
				switch (sextant) {
						case 0:
								r = v;
								g = mid1;
								b = m;
								break;
						case 1:
								r = mid2;
								g = v;
								b = m;
								break;
						case 2:
								r = m;
								g = v;
								b = mid1;
								break;
						case 3:
								r = m;
								g = mid2;
								b = v;
								break;
						case 4:
								r = mid1;
								g = m;
								b = v;
								break;
						case 5:
								r = v;
								g = m;
								b = mid2;
								break;
				}
			}
			XColor c;
			// Convert.ToByte rounds and throws OverflowException if a channel falls outside
			// [0;255], so inputs must stay in range.
			c.R = System.Convert.ToByte(r * 255.0f);
			c.G = System.Convert.ToByte(g * 255.0f);
			c.B = System.Convert.ToByte(b * 255.0f);
			c.A = 255;
			return c;
		}

		/// <summary> Converts a color to HSL color space </summary>
		/// <param name="h"> Parameter where the hue goes. [ 0;1 </param>
    /// <param name="s"> Parameter where the saturation goes. [ 0;1 </param>
    /// <param name="l"> Parameter where the lightness (brightness) goes </param>
		public void ToHSL(out double h, out double s, out double l) { ToHSL(this, out h, out s, out l); }
		public static void ToHSL(XColor rgb, out double h, out double s, out double l) {
			double r = (double)rgb.R / 255d;
			double g = (double)rgb.G / 255d;
			double b = (double)rgb.B / 255d;
			h = 0;
			s = 0;
			l = 0;
			double max = Math.Max(r, g);
			max = Math.Max(max, b);
			
			double min = Math.Min(r, g);
			min = Math.Min(min, b);
			
			l = (min + max) / 2;
			// Pure black leaves hue and saturation at 0.
			if (l <= 0) return;
			double d = max - min;
			s = d;
			// A gray colour (max equal to min) keeps hue 0 and returns before d is used as a
			// divisor.
			if (s > 0) {
				s /= (l <= 0.5) ? (max + min ) : (2 - max - min);
			} else {
				return;
			}
			double r2, g2, b2;
			r2 = (max - r) / d;
			g2 = (max - g) / d;
			b2 = (max - b) / d;
			// Each branch picks the sextant from which channel is largest and which is smallest,
			// giving h in [0;6) before scaling to [0;1).
			if (r == max) {
				h =  (g == min ? 5.0 + b2 : 1.0 - g2);
			} else if (g == max) {
				h = (b == min ? 1.0 + r2 : 3.0 - b2);
			} else {
				h = (r == min ? 3.0 + g2 : 5.0 - r2);
			}
			h /= 6;
		}
		
		/// <summary> Creates a XColor from RGBA </summary>
		public static XColor FromArgb(int alpha, int red, int green, int blue) {
			XColor c;
			// Casts keep only the low 8 bits, so 256 becomes 0 and -1 becomes 255 with no error.
			c.R = (byte)red;
			c.G = (byte)green;
			c.B = (byte)blue;
			c.A = (byte)alpha;
			return c;
		}
		
		/// <summary> Creates a XColor from RGB </summary>
		public static XColor FromArgb(int red, int green, int blue) { return FromArgb(255, red, green, blue); }
		
		public override bool Equals(object obj) {
			if (!(obj is XColor)) return false;
			return InternalAreEqual(this, ((XColor)obj));
		}
		public override int GetHashCode() {
			// Each channel fills its own byte of the hash, so unequal colours always get unequal
			// hashes.
			return R ^ G << 8 ^ B << 16 ^ A << 24;
		}
		private static bool InternalAreEqual(XColor a, XColor b) {
			return a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
		}
		/// <summary> Converts a color from its integer form to XColor </summary>
    /// <param name="intColor"> Color to convert. Should be in form of 0BGR </param>
    /// <returns> A color structure for that color </returns>
		public static XColor DecodeChatColor(int intColor) {
			// Red sits in the lowest byte; 0x0000FF decodes to pure red with alpha 255.
			return FromArgb(intColor & 0xFF, (intColor >> 8) & 0xFF, (intColor >> 16) & 0xFF);
		}
		/// <summary> Converts a XColor to its integer form </summary>
		/// <param name="color"> Color to convert </param>
		/// <returns> Encoded color, in form of 0BGR </returns>
		public static int EncodeChatColor(XColor color) {
			// Alpha is dropped, so decoding the result always gives an opaque colour.
			return (color.R & 0xFF) | ((color.G & 0xFF) << 8) | ((color.B & 0xFF) << 16);
		}
		/// <returns> Converts the color to a grayscale color </returns>
		public XColor ToGrayColor() {
			// Weights sum to 254, so white maps to 254 and the result never exceeds 255.
			int value = (((int)R) * 76 + ((int)G) * 149 + ((int)B) * 29) / 255;
			return FromArgb(value, value, value);
		}
		/// <summary>  Returns if color should be BLACK or WHITE to be shown correctly </summary>
		public XColor GetBlackOrWhiteContrast() {
			// The threshold is compared against the gray level of this colour; alpha is ignored.
			if (ToGrayColor().R < 127) return Black;
			else return White;
		}
		
		/// <summary> Compares if two colors don't match </summary>
		public static bool operator !=(XColor a, XColor b) {
			return !InternalAreEqual(a, b);
		}
		/// <summary> Compares if two colors match </summary>
		public static bool operator ==(XColor a, XColor b) {
			return InternalAreEqual(a, b);
		}
	}
}
