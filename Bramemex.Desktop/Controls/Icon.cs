/*
 * A light control that paints one geometry in one brush, filled, or stroked when StrokeThickness
 * is positive, scaled evenly to the smaller side of its bounds. Changing Data, Foreground or
 * StrokeThickness triggers a redraw. Foreground defaults to gray and is inherited down the tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Bramemex.Desktop.Controls;

/// <summary>
/// Draws one of App's icon geometries (24-unit grid) scaled into its bounds, filled with
/// <see cref="Foreground"/>, or outlined instead when <see cref="StrokeThickness"/> is set.
/// </summary>
public sealed class Icon : Control
{
    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<Icon, Geometry?>(nameof(Data));

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<Icon, IBrush?>(nameof(Foreground), Brushes.Gray, inherits: true);

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<Icon, double>(nameof(StrokeThickness));

    static Icon() => AffectsRender<Icon>(DataProperty, ForegroundProperty, StrokeThicknessProperty);

    public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    public override void Render(DrawingContext context)
    {
        // Nothing is drawn without geometry or before layout gives the control a positive size.
        if (Data is null || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        // Using the smaller side keeps the 24-unit square undistorted: a 48×32 box gives 32/24 ≈
        // 1.33, and the icon fills a 32-unit square at the top left, since nothing offsets it to
        // the centre.
        var scale = System.Math.Min(Bounds.Width, Bounds.Height) / 24.0;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
        {
            // The pen is made inside the scale transform, so its width is in icon units: thickness
            // 2 at scale 2 draws 4 pixels wide.
            var pen = StrokeThickness > 0 ? new Pen(Foreground, StrokeThickness, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round) : null;
            context.DrawGeometry(StrokeThickness > 0 ? null : Foreground, pen, Data);
        }
    }
}
