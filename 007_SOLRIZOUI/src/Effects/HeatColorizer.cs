/*
 * Applies a pixel shader, loaded from the application resources, that samples two brushes, with
 * Input as sampler 0 and Palette as sampler 1; the constructor sends both to the shader once after
 * assigning it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
namespace SOLRIZO.UI.Effects
{
    public class HeatColorizer : ShaderEffect
    {
        public HeatColorizer()
        {
            var effect = new PixelShader();
            effect.UriSource = new Uri("pack://application:,,,/SOLRIZO.UI.AudioPlotter;component/Effects/HeatColorizer.ps");
            this.PixelShader = effect;
            // Pushing both samplers here lets the shader see their current values before either
            // brush changes.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(PaletteProperty);
        }

        public virtual Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(HeatColorizer), 0, SamplingMode.Auto);

        public virtual Brush Palette
        {
            get { return (Brush)GetValue(PaletteProperty); }
            set { SetValue(PaletteProperty, value); }
        }

        public static readonly DependencyProperty PaletteProperty =
            RegisterPixelShaderSamplerProperty("Palette", typeof(HeatColorizer), 1, SamplingMode.Auto);

 


    }
}
