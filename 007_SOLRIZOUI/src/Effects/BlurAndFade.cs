/*
 * Applies a compiled pixel shader, loaded from the application resources, to an input brush and
 * feeds it five numbers: FadeRate, AddRate, Blur, Width and Height go to constant registers 0 to
 * 4, and Input is sampler 0. Each later property change reaches the shader through the callback in
 * its metadata, and the constructor pushes every value once after assigning the shader.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SOLRIZO.UI.Effects
{
    

    public class BlurAndFade : ShaderEffect
    {
        public virtual Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }
        public double FadeRate
        { get { return (double)this.GetValue(FadeRateProperty); } set { this.SetValue(FadeRateProperty, value); } }
        public double AddRate { get { return (double)this.GetValue(AddRateProperty); } set { this.SetValue(AddRateProperty, value); } }
        public double Blur { get { return (double)this.GetValue(BlurProperty); } set { this.SetValue(BlurProperty, value); } }
        /// <summary>
        /// Width and Height also push their value explicitly after SetValue, in addition to the
        /// callback registered in their metadata.
        /// </summary>
        public double Width { get { return (double)this.GetValue(WidthProperty); } set { this.SetValue(WidthProperty, value); UpdateShaderValue(WidthProperty); } }
        public double Height { get { return (double)this.GetValue(HeightProperty); } set { this.SetValue(HeightProperty, value); UpdateShaderValue(HeightProperty); } }


        public static readonly DependencyProperty InputProperty              = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(BlurAndFade), 0, SamplingMode.Auto);
        /// <summary>
        /// Defaults are FadeRate 0.9, AddRate 0.1, Blur 1.0 and Width and Height 400; the number
        /// passed to PixelShaderConstantCallback is the register the value lands in.
        /// </summary>
        public static readonly DependencyProperty FadeRateProperty           = DependencyProperty.Register("FadeRate", typeof(double), typeof(BlurAndFade), new UIPropertyMetadata(0.9, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty AddRateProperty            = DependencyProperty.Register("AddRate", typeof(double), typeof(BlurAndFade), new UIPropertyMetadata(0.1, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty BlurProperty               = DependencyProperty.Register("Blur", typeof(double), typeof(BlurAndFade), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty WidthProperty              = DependencyProperty.Register("Width", typeof(double), typeof(BlurAndFade), new UIPropertyMetadata(400.0, PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty HeightProperty             = DependencyProperty.Register("Height", typeof(double), typeof(BlurAndFade), new UIPropertyMetadata(400.0, PixelShaderConstantCallback(4)));

        public BlurAndFade()
        {
            var effect = new PixelShader();
            effect.UriSource = new Uri("pack://application:,,,/SOLRIZO.UI.AudioPlotter;component/Effects/BlurAndFade.ps");
            this.PixelShader = effect;
            // Constant callbacks fire only on change, so these calls are what send the default
            // values to the newly assigned shader.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(FadeRateProperty);
            UpdateShaderValue(AddRateProperty);
            UpdateShaderValue(BlurProperty);
            UpdateShaderValue(WidthProperty);
            UpdateShaderValue(HeightProperty);

        }

    
    }


}
