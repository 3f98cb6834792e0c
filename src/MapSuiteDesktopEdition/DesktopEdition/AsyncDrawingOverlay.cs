/*
 * Renders the overlay's layers on a background thread and paints the last finished image in the
 * meantime. When AsyncDrawing is on and a map control is attached, DrawCore first stretches the
 * cached image over the current extent. It then starts a thread that renders a snapshot of the
 * layers into a new bitmap, swaps it into PrevImage/PrevExtent, and decrements the control's
 * counter, which triggers a refresh at zero. Diff animation mode adds a separate in-memory layer
 * and toggles layer visibility so only changed features are redrawn over the previous frame.
 * EnableLegendStyle(true) and EnableLegendStyle(false) are meant to be called in pairs: the first
 * saves each layer's default styles and the second restores them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.DesktopEdition;

namespace LANNOLOR.MapSuite.DesktopEdition
{
    public class AsyncDrawingOverlay : LayerOverlay
    {
        /// <summary>
        /// Volatile because the drawing thread reads it while the UI side may set it through
        /// ActivateDiffAnimationDrawing.
        /// </summary>
        private volatile bool _activateDiffAnimationDrawing;
        /// <summary>
        /// Default styles saved by EnableLegendStyle(true), indexed by the layer's position in the
        /// list it walked, so EnableLegendStyle(false) can put each back by the same index.
        /// </summary>
        private readonly List<PointStyle> _curAnimLayerPointStyles = new List<PointStyle>();
        private readonly List<LineStyle> _curAnimLayerLineStyles = new List<LineStyle>();
        private readonly List<AreaStyle> _curAnimLayerAreaStyles = new List<AreaStyle>();
        /// <summary>
        /// Holds only the features drawn for a diff animation frame; it is in Layers only while
        /// diff drawing is active.
        /// </summary>
        private readonly InMemoryFeatureLayer _diffAnimLayer = new InMemoryFeatureLayer();
        /// <summary>
        /// Held on the drawing thread while the layers are opened, drawn and closed.
        /// </summary>
        internal readonly object AsyncDrawingLock = new object();
        private InMemoryFeatureLayer _curLayerToAnimate;
        private Thread _asyncDrawingThread;
        /// <summary>
        /// Last rendered image and the world extent it was rendered for; both stay null until the
        /// first background render finishes or after ResetCacheImage.
        /// </summary>
        private GeoImage PrevImage;
        private RectangleShape PrevExtent;

        internal AsyncDrawingMap MapCtrl { get; set; }

        public bool AsyncDrawing { get; set; }

        public ValueStyle AnimLengendStyle { get; set; }

        public bool AnimationWholeRefresh
        {
            set
            {
                // True shows the animation layer alone, or every layer when none is set; false
                // hides all layers and shows only the diff layer.
                if (value)
                {
                    if (_curLayerToAnimate == null)
                    {
                        foreach (var layer in Layers)
                        {
                            layer.IsVisible = true;
                        }
                    }
                    else
                    {
                        foreach (var layer in Layers)
                        {
                            layer.IsVisible = false;
                        }

                        _curLayerToAnimate.IsVisible = true;
                    }

                    // Set after the loop because the diff layer may itself be in Layers, and the
                    // loop would otherwise leave it visible.
                    _diffAnimLayer.IsVisible = false;
                }
                else
                {
                    foreach (var layer in Layers)
                    {
                        layer.IsVisible = false;
                    }
                    // Also set after the loop, since the loop hides the diff layer when it is in
                    // Layers.
                    _diffAnimLayer.IsVisible = true;
                }
            }
        }

        internal InMemoryFeatureLayer DiffAnimLayer
        {
            get
            {
                return _diffAnimLayer;
            }
        }

        public InMemoryFeatureLayer AnimationLayer
        {
            get
            {
                return _curLayerToAnimate;
            }

            set
            {
                _curLayerToAnimate = value;
            }
        }

        public bool EnableAnimation { get; set; }

        public AsyncDrawingOverlay()
        {
            _diffAnimLayer.Open();
            // Adds the legend column between Open and Close so that features later added to the
            // diff layer can carry a value under that name.
            _diffAnimLayer.Columns.Add(new FeatureSourceColumn(AsyncAnimationManager.AnimationLegendColumnName));
            _diffAnimLayer.Close();
            // Extends ZoomLevel01 through Level20, so the single set of custom styles managed
            // below covers every zoom level from 1 to 20.
            _diffAnimLayer.ZoomLevelSet.ZoomLevel01.ApplyUntilZoomLevel = ApplyUntilZoomLevel.Level20;
        }

        /// <summary>
        /// Works on the animation layer, or on all of Layers when no animation layer is set.
        /// Enabling puts the legend style on the diff layer and on each InMemoryFeatureLayer, then
        /// nulls the layer's default styles so only the legend style draws. Disabling clears the
        /// custom styles and restores saved defaults by index. For example, with layers [A, B], A's
        /// styles are saved at index 0 and B's at index 1.
        /// </summary>
        internal void EnableLegendStyle(bool enable)
        {
            _diffAnimLayer.ZoomLevelSet.ZoomLevel01.CustomStyles.Clear();
            List<Layer> layers = new List<Layer>() { _curLayerToAnimate };
            if (_curLayerToAnimate == null)
            {
                layers = Layers.ToList();
            }

            if (enable)
            {
                // The overlay's own style wins over the control's; if neither exists, only the
                // diff layer's custom styles have been cleared.
                var legendStyle = AnimLengendStyle ?? MapCtrl.AnimationLegendStyle;
                if (legendStyle == null)
                {
                    return;
                }

                _diffAnimLayer.ZoomLevelSet.ZoomLevel01.CustomStyles.Add(legendStyle);

                foreach (var layer in layers)
                {
                    if (layer is InMemoryFeatureLayer thisLayer)
                    {
                        thisLayer.ZoomLevelSet.ZoomLevel01.CustomStyles.Add(legendStyle);

                        _curAnimLayerPointStyles.Add(thisLayer.ZoomLevelSet.ZoomLevel01.DefaultPointStyle);
                        _curAnimLayerLineStyles.Add(thisLayer.ZoomLevelSet.ZoomLevel01.DefaultLineStyle);
                        _curAnimLayerAreaStyles.Add(thisLayer.ZoomLevelSet.ZoomLevel01.DefaultAreaStyle);

                        thisLayer.ZoomLevelSet.ZoomLevel01.DefaultPointStyle = null;
                        thisLayer.ZoomLevelSet.ZoomLevel01.DefaultLineStyle = null;
                        thisLayer.ZoomLevelSet.ZoomLevel01.DefaultAreaStyle = null;
                    }
                }
            }
            else
            {
                for (int i = 0; i < layers.Count; i++)
                {
                    if (layers[i] is InMemoryFeatureLayer thisLayer)
                    {
                        thisLayer.ZoomLevelSet.ZoomLevel01.CustomStyles.Clear();
                        // Bounds checks cover the case where disable is called without a matching
                        // enable, which leaves the lists empty.
                        if (i < _curAnimLayerPointStyles.Count)
                        {
                            thisLayer.ZoomLevelSet.ZoomLevel01.DefaultPointStyle = _curAnimLayerPointStyles[i];
                        }

                        if (i < _curAnimLayerLineStyles.Count)
                        {
                            thisLayer.ZoomLevelSet.ZoomLevel01.DefaultLineStyle = _curAnimLayerLineStyles[i];
                        }

                        if (i < _curAnimLayerAreaStyles.Count)
                        {
                            thisLayer.ZoomLevelSet.ZoomLevel01.DefaultAreaStyle = _curAnimLayerAreaStyles[i];
                        }
                    }
                }

                _curAnimLayerPointStyles.Clear();
                _curAnimLayerLineStyles.Clear();
                _curAnimLayerAreaStyles.Clear();
            }
        }

        internal bool ActivateDiffAnimationDrawing
        {
            get
            {
                return _activateDiffAnimationDrawing;
            }

            // Either value empties the diff layer and drops the cached image, so the next draw
            // does not reuse a frame from the other mode.
            set
            {
                _activateDiffAnimationDrawing = value;
                _diffAnimLayer.InternalFeatures.Clear();
                ResetCacheImage();
                if (_activateDiffAnimationDrawing)
                {
                    if (!Layers.Contains(_diffAnimLayer))
                    {
                        Layers.Add(_diffAnimLayer);
                    }

                    AnimationWholeRefresh = true;
                }
                else
                {
                    Layers.Remove(_diffAnimLayer);
                    foreach (var layer in Layers)
                    {
                        layer.IsVisible = true;
                    }
                }
            }
        }

        internal void ResetCacheImage()
        {
            // Both fields are swapped out atomically because the drawing thread writes them too;
            // the old image is disposed only after it is no longer stored in the field.
            Interlocked.Exchange(ref PrevExtent, null);
            var temp = Interlocked.Exchange(ref PrevImage, null);
            if (temp != null)
            {
                temp.Dispose();
            }
        }

        internal void AbortAsyncDrawingIfAny()
        {
            if (_asyncDrawingThread != null && _asyncDrawingThread.IsAlive)
            {
                _asyncDrawingThread.Abort();
            }
        }

        protected override void DrawCore(GeoCanvas canvas)
        {
            // Without async drawing or a control, drawing falls back to the normal synchronous
            // LayerOverlay path.
            if (AsyncDrawing && MapCtrl != null)
            {
                MapCtrl.AsyncDrawingBegin();
                // Counts renders in flight; a refresh pass (AsyncRefresh) neither counts nor
                // starts a thread.
                if (!MapCtrl.AsyncRefresh)
                {
                    MapCtrl.AsyncDrawingSemaphore++;
                }

                // Width and height are the screen lengths of the cached extent's edges under the
                // current extent. For example, if PrevExtent covers half the current extent's
                // width, the image is drawn at half the control's width.
                if (PrevImage != null && PrevExtent != null)
                {
                    PointShape centerPoint = PrevExtent.GetCenterPoint();
                    float height = ExtentHelper.GetScreenDistanceBetweenTwoWorldPoints(canvas.CurrentWorldExtent, PrevExtent.LowerLeftPoint, PrevExtent.UpperLeftPoint, MapCtrl.Width, MapCtrl.Height);
                    float width = ExtentHelper.GetScreenDistanceBetweenTwoWorldPoints(canvas.CurrentWorldExtent, PrevExtent.LowerLeftPoint, PrevExtent.LowerRightPoint, MapCtrl.Width, MapCtrl.Height);
                    canvas.DrawWorldImage(PrevImage, centerPoint.X, centerPoint.Y, width, height, DrawingLevel.LevelOne);
                }

                // A refresh pass only repaints the cache, which avoids starting a new render that
                // would trigger yet another refresh.
                if (MapCtrl.AsyncRefresh)
                {
                    return;
                }

                // Extent, size, unit and layer list are copied on the calling thread, so the
                // render uses a snapshot that later changes to the canvas or Layers do not affect.
                RectangleShape extent = (RectangleShape)canvas.CurrentWorldExtent.CloneDeep();
                int imageWidth = (int)canvas.Width;
                int imageHeight = (int)canvas.Height;
                var unit = canvas.MapUnit;
                var layers = Layers.ToList();

                _asyncDrawingThread = new Thread(() =>
                {
                    // Give it some time before starting
                    Thread.Sleep(30);

                    MapEngine tempMapEngine = new MapEngine()
                    {
                        BackgroundFillBrush = new GeoSolidBrush(GeoColor.StandardColors.Transparent),
                        CurrentExtent = extent,
                    };

                    tempMapEngine.StaticLayers.Clear();
                    foreach (var layer in layers)
                    {
                        tempMapEngine.StaticLayers.Add(layer);
                    }

                    Bitmap image = new Bitmap(imageWidth, imageHeight);

                    // In diff mode, the previous frame is drawn unscaled into the new bitmap
                    // first, so only the diff layer's features are painted over it.
                    if (_activateDiffAnimationDrawing && !MapCtrl.AnimationWholeRefresh && PrevImage != null)
                    {
                        var center = PrevExtent.GetCenterPoint();
                        tempMapEngine.Canvas.BeginDrawing(image, extent, unit);
                        tempMapEngine.Canvas.DrawWorldImageWithoutScaling(PrevImage, center.X, center.Y, DrawingLevel.LevelOne);
                        tempMapEngine.Canvas.EndDrawing();
                    }

                    lock (AsyncDrawingLock)
                    {
                        try
                        {
                            tempMapEngine.OpenAllLayers();
                            tempMapEngine.DrawStaticLayers(image, unit);
                            tempMapEngine.CloseAllLayers();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Once the GeoImage copy exists, the GDI bitmap is no longer needed.
                    GeoImage temp = tempMapEngine.Canvas.ToGeoImage(image);
                    image.Dispose();

                    // Publishes the new cache for the next DrawCore; the replaced image is
                    // disposed once it is swapped out.
                    Interlocked.Exchange(ref PrevExtent, extent);
                    var prevtemp = Interlocked.Exchange(ref PrevImage, temp);

                    if (prevtemp != null)
                    {
                        prevtemp.Dispose();
                    }

                    RefreshAsyncDrawingImage();
                })
                {
                    Priority = ThreadPriority.AboveNormal,
                    IsBackground = true,
                };
                _asyncDrawingThread.Start();
            }
            else
            {
                base.DrawCore(canvas);
            }
        }

        /// <summary>
        /// A refresh is requested only when the counter reaches zero. For example, two DrawCore
        /// calls raise it to 2; the first finished thread leaves it at 1 with no refresh, and the
        /// second brings it to 0 and refreshes once.
        /// </summary>
        private void RefreshAsyncDrawingImage()
        {
            MapCtrl.AsyncDrawingSemaphore--;
            if (MapCtrl.AsyncDrawingSemaphore == 0)
            {
                MapCtrl.InvokeAsyncRefresh();
            }
        }
    }
}
