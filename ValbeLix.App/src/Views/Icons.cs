/*
 * Builds the dumbbell icon as a Path that uses a geometry from application resources, with stroke
 * and height scaled from the requested width.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ValbeLix.App.Views;

/// <summary>Stretchable geometry icons.</summary>
public static class Icons
{
    public static Path Dumbbell(double width, Brush stroke, Thickness margin = default)
    {
        var p = new Path { Data = (Geometry)Application.Current.FindResource("DumbbellGeometry") };
        p.Stroke = stroke;
        // The stroke scales with the width but never drops below one: width 20 gives 1.3, width 10
        // gives 0.65, which rises to 1.0.
        p.StrokeThickness = Math.Max(1.0, width * 1.3 / 20.0);
        p.Width = width;
        p.Height = width * 14.0 / 20.0;
        p.Stretch = Stretch.Uniform;
        p.Margin = margin;
        p.VerticalAlignment = VerticalAlignment.Center;
        return p;
    }
}
