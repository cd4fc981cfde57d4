using UnityEngine;

namespace FeminineFigure
{
    /// <summary>
    /// Softens the paint on a female face texture. Dark marks around the eyes, nose and mouth are pulled toward the average skin
    /// colour, the lips get a rose tint and the cheeks a light blush. Alpha is left as it was.
    /// </summary>
    public static class FacePaint
    {
        /// <summary>
        /// Recolours the face pixels in place. The weights scale how far the shadows are lifted, how strongly the lips are tinted
        /// and how strong the blush is.
        /// </summary>
        public static void Soften(Color[] pixels, int width, int height, float shadows, float lips, float blush)
        {
            // The skin colour is the average of a small box of the face, in the same 256-by-256
            // coordinates the patches below use.
            Color skin = Average(pixels, width, height, 90f, 32f, 102f, 37f);
            float skinLight = Light(skin);
            Color lip = new Color(0.74f, 0.34f, 0.36f);
            Color blushColour = new Color(0.86f, 0.47f, 0.44f);
            for (int y = 0; y < height; y++)
            {
                // The row index is flipped, so the last array row gets v near 0. With height 512,
                // y = 511 gives v = 0.25 and y = 0 gives v = 255.75.
                float v = ((height - 1 - y) + 0.5f) * 256f / height;
                // Every patch ends by v = 65.5 and lies within u 72 to 126, so the skipped pixels
                // would be left unchanged anyway.
                if (v > 72f) continue;
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) * 256f / width;
                    if (u < 64f || u > 128f) continue;
                    int i = y * width + x;
                    Color c = pixels[i];
                    float alpha = c.a;
                    // The strongest overlapping patch wins rather than their sum, so an overlap
                    // never lifts more than 0.8 times the shadows weight.
                    float lift =
                        Mathf.Max(0.6f * Patch(u, v, 97f, 42.5f, 15f, 6f),
                        Mathf.Max(0.5f * Patch(u, v, 99f, 27.5f, 27f, 5.5f),
                        Mathf.Max(0.45f * Patch(u, v, 96.5f, 60.5f, 22f, 5f),
                        0.35f * Patch(u, v, 97f, 50f, 5f, 2.5f))));
                    lift = Mathf.Max(lift, 0.8f * Patch(u, v, 97f, 60f, 10f, 5.5f));
                    // Only pixels darker than the skin are lifted, so highlights are not dulled.
                    // Color.Lerp clamps its weight, so a shadows weight above 1.25 adds nothing.
                    if (lift > 0f && Light(c) < skinLight) c = Color.Lerp(c, skin, lift * shadows);
                    c = Color.Lerp(c, lip, 0.4f * lips * Patch(u, v, 95.5f, 21f, 10.5f, 4.5f));
                    float cheek = Mathf.Max(Patch(u, v, 88.5f, 49.5f, 5.5f, 4f), Patch(u, v, 105.5f, 49.5f, 5.5f, 4f));
                    c = Color.Lerp(c, blushColour, 0.22f * blush * cheek);
                    // The lerps also blend alpha toward the skin, lip and blush colours, so the
                    // original alpha is put back.
                    c.a = alpha;
                    pixels[i] = c;
                }
            }
        }

        /// <summary>
        /// A smooth bump that is 1 at the centre of an ellipse and falls off to 0 at its edge, so a recoloured area has no hard border.
        /// </summary>
        private static float Patch(float u, float v, float centreU, float centreV, float radiusU, float radiusV)
        {
            float du = (u - centreU) / radiusU;
            float dv = (v - centreV) / radiusV;
            float r = Mathf.Sqrt(du * du + dv * dv);
            // A flat top out to 0.55 of the radius, then a smoothstep to the edge. At r = 0.775, t
            // = 0.5 and the result is 0.5.
            float t = Mathf.Clamp01((1f - r) / 0.45f);
            return t * t * (3f - 2f * t);
        }

        private static float Light(Color colour)
        {
            return 0.299f * colour.r + 0.587f * colour.g + 0.114f * colour.b;
        }

        private static Color Average(Color[] pixels, int width, int height, float u0, float v0, float u1, float v1)
        {
            Color sum = new Color(0f, 0f, 0f, 0f);
            int count = 0;
            for (int y = 0; y < height; y++)
            {
                float v = ((height - 1 - y) + 0.5f) * 256f / height;
                if (v < v0 || v > v1) continue;
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) * 256f / width;
                    if (u < u0 || u > u1) continue;
                    sum += pixels[y * width + x];
                    count++;
                }
            }
            // A texture too small to have a pixel centre in the box gets this fixed colour. At
            // width 16 the u centres are 8, 24, … 88, 104, so none falls between 90 and 102.
            return count > 0 ? sum / count : new Color(0.75f, 0.55f, 0.45f, 1f);
        }
    }
}
