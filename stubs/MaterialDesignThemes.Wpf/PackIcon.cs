// Stand-in for MaterialDesignThemes' PackIcon (the package is not served here): draws the icon's
// path data, taken from the Material.Icons package, filled with the Foreground brush.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>The icons the app uses; each name matches a Material.Icons kind.</summary>
    public enum PackIconKind
    {
        InformationOutline,
        CloseCircleOutline,
        Alert,
        HelpCircleOutline
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.InformationOutline, FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(
                Brushes.Black, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>The path data is drawn on a 24 x 24 grid, scaled to the control's size.</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var kind = (MaterialIconKind)Enum.Parse(typeof(MaterialIconKind), Kind.ToString());
            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(kind));
            drawingContext.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
            drawingContext.DrawGeometry(Foreground, null, geometry);
            drawingContext.Pop();
        }
    }
}
