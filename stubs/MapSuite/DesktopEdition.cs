// A plain stand-in for ThinkGeo MapSuite Desktop Edition (namespace ThinkGeo.MapSuite.DesktopEdition), written from
// this library's calls: a map control that draws each overlay on an image of its own and paints them in order. No
// mouse navigation, zooming or tiles.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ThinkGeo.MapSuite.Core;

namespace ThinkGeo.MapSuite.DesktopEdition
{
    public abstract class Overlay
    {
        public bool IsVisible { get; set; } = true;

        internal void Draw(GeoCanvas canvas)
        {
            DrawCore(canvas);
        }

        protected abstract void DrawCore(GeoCanvas canvas);
    }

    public class LayerOverlay : Overlay
    {
        public GeoCollection<Layer> Layers { get; } = new GeoCollection<Layer>();

        protected override void DrawCore(GeoCanvas canvas)
        {
            foreach (Layer layer in Layers)
            {
                layer.Draw(canvas);
            }
        }
    }

    public class OverlaysDrawingWinformsMapEventArgs : EventArgs
    {
        public OverlaysDrawingWinformsMapEventArgs(IEnumerable<Overlay> overlays)
        {
            Overlays = overlays;
        }

        public IEnumerable<Overlay> Overlays { get; }
    }

    public class OverlaysDrawnWinformsMapEventArgs : EventArgs
    {
    }

    public class CurrentExtentChangedWinformsMapEventArgs : EventArgs
    {
    }

    public class WinformsMap : UserControl
    {
        private readonly Dictionary<Overlay, Bitmap> _overlayImages = new Dictionary<Overlay, Bitmap>();
        private RectangleShape _currentExtent = new RectangleShape(-180, 90, 180, -90);

        public event EventHandler<OverlaysDrawingWinformsMapEventArgs> OverlaysDrawing;

        public event EventHandler<OverlaysDrawnWinformsMapEventArgs> OverlaysDrawn;

        public event EventHandler<CurrentExtentChangedWinformsMapEventArgs> CurrentExtentChanged;

        public GeoCollection<Overlay> Overlays { get; } = new GeoCollection<Overlay>();

        // Drawn above all other overlays.
        public LayerOverlay AdornmentOverlay { get; } = new LayerOverlay();

        public GeographyUnit MapUnit { get; set; }

        public RectangleShape CurrentExtent
        {
            get
            {
                return _currentExtent;
            }

            set
            {
                _currentExtent = value;
                CurrentExtentChanged?.Invoke(this, new CurrentExtentChangedWinformsMapEventArgs());
            }
        }

        private IEnumerable<Overlay> AllOverlays
        {
            get { return Overlays.Append(AdornmentOverlay); }
        }

        public override void Refresh()
        {
            Refresh(AllOverlays);
        }

        public void Refresh(IEnumerable<Overlay> overlays)
        {
            List<Overlay> toDraw = overlays.ToList();
            OverlaysDrawing?.Invoke(this, new OverlaysDrawingWinformsMapEventArgs(toDraw));
            foreach (Overlay overlay in toDraw)
            {
                var image = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1));
                var canvas = new GeoCanvas();
                canvas.BeginDrawing(image, CurrentExtent, MapUnit);
                overlay.Draw(canvas);
                canvas.EndDrawing();
                if (_overlayImages.TryGetValue(overlay, out Bitmap oldImage))
                {
                    oldImage.Dispose();
                }

                _overlayImages[overlay] = image;
            }

            OverlaysDrawn?.Invoke(this, new OverlaysDrawnWinformsMapEventArgs());
            base.Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (Overlay overlay in AllOverlays.Where(item => item.IsVisible))
            {
                if (_overlayImages.TryGetValue(overlay, out Bitmap image))
                {
                    e.Graphics.DrawImage(image, 0, 0);
                }
            }
        }
    }
}
