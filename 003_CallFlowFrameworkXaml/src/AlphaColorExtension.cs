/*
 * Yields a Color that takes red, green and blue from the constructor argument and alpha from A, so
 * one base color can be reused at other opacities.
 */
using System;
using System.Windows.Media;
using System.Windows.Markup;

namespace CallFlowFramework.Xaml
{
    [MarkupExtensionReturnType(typeof(Color))]
    public class AlphaColorExtension : MarkupExtension {
        private Color color = Colors.Black;
        private Byte a = 255;
        
        public AlphaColorExtension(Color color) {
            this.color = color;
        }

        public Byte A { 
            get { return a; }
            set { a = value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            // For example, color (255,0,0) with A=128 gives ARGB (128,255,0,0); the source color's
            // own alpha is dropped, and A defaults to 255, which is opaque.
            return Color.FromArgb(a, color.R, color.G, color.B);
        }
    }
}
