/*
 * Converts between RGB and HSV with hue in degrees and saturation and value as percentages.
 * FromColor rounds each part to two decimals, and ColorUtil.HsvToRgb takes the same scales back to
 * RGB fractions between 0 and 1. Because the scales match, a result of FromColor can be passed
 * straight to HsvToRgb.
 */
using System;
using System.Drawing;

namespace ViewerControlLayout
{
    public struct HSVColor { public double Hue, Saturation, Value; 
        /// <summary>
        /// Hue comes from Color.GetHue, while saturation is 1 - min/max and value is max/255, both
        /// multiplied by 100. Example: (255, 128, 0) gives max 255 and min 0, so saturation 100,
        /// value 100 and hue 30.12. Black gives max 0, and saturation is set to 0 instead of
        /// dividing by zero.
        /// </summary>
        public static HSVColor FromColor(Color color)
        {
            
            HSVColor result = new HSVColor();
            int max = Math.Max(color.R, Math.Max(color.G, color.B)), min = Math.Min(color.R, Math.Min(color.G, color.B));

            result.Hue = Math.Round(color.GetHue(), 2);
            result.Saturation = (max == 0 ? 0 : 1d - (1d * min / max)) * 100;
            result.Saturation = Math.Round(result.Saturation, 2);
            result.Value = Math.Round((double)max / 255 * 100, 2);

            return result;
        } 
    }

    public static class ColorUtil
    {
        ///<summary>
        ///HSV颜色模型转RGB颜色模型
        ///</summary>
        ///<param name="h">色相</param>
        ///<param name="S">饱合度</param>
        ///<param name="V">亮度</param>
	    public static void HsvToRgb(double h,double S,double V,out double r,out double g,out double b)
        {  
            // The percent inputs become fractions, and the hue is wrapped into [0, 360), so 360
            // becomes 0 and -30 becomes 330.
            S *= 0.01;
            V *= 0.01;

            while (h< 0)
            {
                h += 360;
            }
            while (h>= 360)
            {
                h-= 360;
            }
            double R, G, B;
            // A value of 0 or below gives black, and a saturation of 0 or below gives a grey of
            // level V, before any sector math runs.
            if (V <= 0)
            {r = g = b = 0;}
            else if (S <= 0)
	        {r = g = b = V;}
            else
            {
                // The hue picks one of six 60-degree sectors, and f is the position inside it.
                // Example: h 30, S 100 and V 100 give i 0 and f 0.5, so pv is 0 and tv is 0.5, and
                // the output is r 1, g 0.5, b 0.
                double hf = h/ 60.0;
                int i = (int)Math.Floor(hf);
                double f = hf - i;
                double pv = V * (1 - S);
                double qv = V * (1 - S* f);
                double tv = V * (1 - S * (1 - f));
                switch (i)
		        {
                    case 0:
                    R = V;
                    G = tv;
                    B = pv;
                    break;
                    case 1:
                    R = qv;
                    G = V;
                    B = pv;
                    break;
                    case 2:
                    R = pv;
                    G = V;
                    B = tv;
                    break;
                    case 3:
                    R = pv;
                    G = qv;
                    B = V;
                    break;
                    case 4:
                    R = tv;
                    G = pv;
                    B = V;
                    break;
                    case 5:
                    R = V;
                    G = pv;
                    B = qv;
                    break;
                    case 6:
                    R = V;
                    G = tv;
                    B = pv;
                    break;
                    case -1:
                    R = V;
                    G = pv;
                    B = qv;
                    break;
                    default:
                        R = G = B = V;
                        break;
		        }
                r = R;
                g = G;
                b = B;
            }
        }
    }
}
