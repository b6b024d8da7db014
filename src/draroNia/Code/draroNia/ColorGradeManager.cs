/*
 * Builds a colour grade texture for recolouring a sprite. It starts from a copy of the game's
 * "none" grade, overwrites a fixed set of cells with a chosen colour and darker shades of it, then
 * uploads the result. The pixel array is kept between calls, so each write replaces only the cells
 * it sets and every other cell keeps the copied data. writeNormal and writeBaddy touch the same
 * cells and differ only in how far each shade is darkened.
 */
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.draroNia
{
    public class ColorGradeManager
    {
        /// <summary>
        /// The neutral grade, read once in the constructor to seed the pixel array.
        /// </summary>
        private Texture2D colorGradeNone;
        public Texture2D colorGrade;
        /// <summary>
        /// 16*16*16 = 4096 entries, matching the 256-wide, 16-high texture; entry i sits at row i /
        /// 256, column i % 256.
        /// </summary>
        private Color[] pixels;
        public ColorGradeManager()
        {
            pixels = new Color[16 * 16 * 16];
            colorGradeNone = GFX.ColorGrades["none"].Texture.Texture_Safe;
            colorGrade = new Texture2D(Celeste.Instance.GraphicsDevice, 16 * 16, 16);
            // Copies the neutral grade into the array and uploads it, so colorGrade is unchanged
            // until a write call.
            colorGradeNone.GetData(pixels);
            colorGrade.SetData(pixels);
        }

        /// <summary>
        /// Each shade subtracts a fixed amount from R, G and B and clamps at zero, and alpha is
        /// carried over from the input. For example, with R = 200 the 41 step gives 159 and the 209
        /// step gives 0.
        /// </summary>
        public void writeNormal(Color color)
        {
            Color col;
            // Row 15, column 0 takes the colour as given.
            pixels[15 * 256 + 0] = color;

            col = color;
            // The subtraction runs in int, so a result at or below zero is clamped to 0 and never
            // wraps round when cast to byte.
            col.R = (byte)(color.R - 41 > 0 ? color.R - 41 : 0);
            col.G = (byte)(color.G - 41 > 0 ? color.G - 41 : 0);
            col.B = (byte)(color.B - 41 > 0 ? color.B - 41 : 0);
            pixels[15 * 256 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 79 > 0 ? color.R - 79 : 0);
            col.G = (byte)(color.G - 79 > 0 ? color.G - 79 : 0);
            col.B = (byte)(color.B - 79 > 0 ? color.B - 79 : 0);
            // Rows 7 and 8 of column 0 share one shade.
            pixels[7 * 256] = col;
            pixels[8 * 256] = col;

            col = color;
            col.R = (byte)(color.R - 113 > 0 ? color.R - 113 : 0);
            col.G = (byte)(color.G - 113 > 0 ? color.G - 113 : 0);
            col.B = (byte)(color.B - 113 > 0 ? color.B - 113 : 0);
            // Row 0, columns 127 and 143 share this shade.
            pixels[7 * 16 + 15] = col;
            pixels[8 * 16 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 9 > 0 ? color.R - 9 : 0);
            col.G = (byte)(color.G - 9 > 0 ? color.G - 9 : 0);
            col.B = (byte)(color.B - 9 > 0 ? color.B - 9 : 0);
            // Row 15, columns 112 and 128.
            pixels[15 * 256 + 7 * 16] = col;
            pixels[15 * 256 + 8 * 16] = col;

            col = color;
            col.R = (byte)(color.R - 100 > 0 ? color.R - 100 : 0);
            col.G = (byte)(color.G - 100 > 0 ? color.G - 100 : 0);
            col.B = (byte)(color.B - 100 > 0 ? color.B - 100 : 0);
            pixels[15 * 256 + 7 * 16 + 15] = col;
            pixels[15 * 256 + 8 * 16 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 188 > 0 ? color.R - 188 : 0);
            col.G = (byte)(color.G - 188 > 0 ? color.G - 188 : 0);
            col.B = (byte)(color.B - 188 > 0 ? color.B - 188 : 0);
            pixels[7 * 16] = col;
            pixels[8 * 16] = col;

            col = color;
            col.R = (byte)(color.R - 47 > 0 ? color.R - 47 : 0);
            col.G = (byte)(color.G - 47 > 0 ? color.G - 47 : 0);
            col.B = (byte)(color.B - 47 > 0 ? color.B - 47 : 0);
            pixels[15 * 16] = col;

            col = color;
            col.R = (byte)(color.R - 93 > 0 ? color.R - 93 : 0);
            col.G = (byte)(color.G - 93 > 0 ? color.G - 93 : 0);
            col.B = (byte)(color.B - 93 > 0 ? color.B - 93 : 0);
            pixels[15 * 16 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 209 > 0 ? color.R - 209 : 0);
            col.G = (byte)(color.G - 209 > 0 ? color.G - 209 : 0);
            col.B = (byte)(color.B - 209 > 0 ? color.B - 209 : 0);
            pixels[15 * 256 + 15 * 16] = col;
            // SetData uploads the whole array, so each call sends all 4096 entries even though
            // only a few changed.
            colorGrade.SetData(pixels);
        }

        /// <summary>
        /// Writes the same cells as writeNormal with a different set of darkening amounts, such as
        /// 51 in place of 41 for row 15, column 15, so the two calls give different shade ramps
        /// from one base colour.
        /// </summary>
        public void writeBaddy(Color color)
        {
            Color col;
            pixels[15 * 256 + 0] = color;

            col = color;
            col.R = (byte)(color.R - 51 > 0 ? color.R - 51 : 0);
            col.G = (byte)(color.G - 51 > 0 ? color.G - 51 : 0);
            col.B = (byte)(color.B - 51 > 0 ? color.B - 51 : 0);
            pixels[15 * 256 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 86 > 0 ? color.R - 86 : 0);
            col.G = (byte)(color.G - 86 > 0 ? color.G - 86 : 0);
            col.B = (byte)(color.B - 86 > 0 ? color.B - 86 : 0);
            pixels[7 * 256] = col;
            pixels[8 * 256] = col;

            col = color;
            col.R = (byte)(color.R - 116 > 0 ? color.R - 116 : 0);
            col.G = (byte)(color.G - 116 > 0 ? color.G - 116 : 0);
            col.B = (byte)(color.B - 116 > 0 ? color.B - 116 : 0);
            pixels[7 * 16 + 15] = col;
            pixels[8 * 16 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 95 > 0 ? color.R - 95 : 0);
            col.G = (byte)(color.G - 95 > 0 ? color.G - 95 : 0);
            col.B = (byte)(color.B - 95 > 0 ? color.B - 95 : 0);
            pixels[15 * 256 + 7 * 16] = col;
            pixels[15 * 256 + 8 * 16] = col;

            col = color;
            col.R = (byte)(color.R - 134 > 0 ? color.R - 134 : 0);
            col.G = (byte)(color.G - 134 > 0 ? color.G - 134 : 0);
            col.B = (byte)(color.B - 134 > 0 ? color.B - 134 : 0);
            pixels[15 * 256 + 7 * 16 + 15] = col;
            pixels[15 * 256 + 8 * 16 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 145 > 0 ? color.R - 145 : 0);
            col.G = (byte)(color.G - 145 > 0 ? color.G - 145 : 0);
            col.B = (byte)(color.B - 145 > 0 ? color.B - 145 : 0);
            pixels[7 * 16] = col;
            pixels[8 * 16] = col;

            col = color;
            col.R = (byte)(color.R - 127 > 0 ? color.R - 127 : 0);
            col.G = (byte)(color.G - 127 > 0 ? color.G - 127 : 0);
            col.B = (byte)(color.B - 127 > 0 ? color.B - 127 : 0);
            pixels[15 * 16] = col;

            col = color;
            col.R = (byte)(color.R - 113 > 0 ? color.R - 113 : 0);
            col.G = (byte)(color.G - 113 > 0 ? color.G - 113 : 0);
            col.B = (byte)(color.B - 113 > 0 ? color.B - 113 : 0);
            pixels[15 * 16 + 15] = col;

            col = color;
            col.R = (byte)(color.R - 149 > 0 ? color.R - 149 : 0);
            col.G = (byte)(color.G - 149 > 0 ? color.G - 149 : 0);
            col.B = (byte)(color.B - 149 > 0 ? color.B - 149 : 0);
            pixels[15 * 256 + 15 * 16] = col;
            colorGrade.SetData(pixels);
        }
    }
}
