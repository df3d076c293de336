// Stand-in for SkiaSharp.Views.Forms: SKCanvasView paints on a raster SKSurface of the real SkiaSharp when invalidated.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) { Surface = surface; Info = info; }
        public SKSurface Surface { get; private set; }
        public SKImageInfo Info { get; private set; }
    }

    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public void InvalidateSurface()
        {
            // Paints at once on a throwaway surface; SkiaSharp's view queues a redraw instead.
            var info = new SKImageInfo(Math.Max(1, (int)Width), Math.Max(1, (int)Height));
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            }
        }
    }
}
