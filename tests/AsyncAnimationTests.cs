/*
 * Tests AsyncAnimationManager with AsyncDrawingMap and AsyncDrawingOverlay on a shown form,
 * pumping the message loop on the test thread so timer ticks and finished background drawing get
 * handled. Each test builds overlays of four-feature layers and goes through Activate. It then
 * checks the legend values written into features, the one extra layer an overlay gains, which
 * layers are visible, and the colours painted at the features' pixels. The manager's state is
 * static, so runs are kept serial and Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LANNOLOR.MapSuite.DesktopEdition;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.DesktopEdition;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANNOLOR.MapSuite.Tests
{
    // Each test builds a shown form with an AsyncDrawingMap over the world extent (0, 0)-(100, 100) on 200 x 200
    // pixels: a feature at (x, y) is painted at pixel (2x, 200 - 2y). Features f0..f3 stand at x = 10, 30, 50, 70.
    public sealed class AsyncAnimationTests : IDisposable
    {
        private const string Legend = AsyncAnimationManager.AnimationLegendColumnName;
        private static readonly Color Grey = Color.FromArgb(128, 128, 128);
        /// <summary>
        /// Colours are built with FromArgb, and ColorAt rebuilds each pixel the same way, so
        /// Assert.Equal compares plain ARGB values. A named colour such as Color.Red would not
        /// equal its pixel.
        /// </summary>
        private static readonly Color Red = Color.FromArgb(255, 0, 0);
        private static readonly Color Blue = Color.FromArgb(0, 0, 255);

        private readonly Form _form = new Form { ClientSize = new Size(200, 200) };
        private readonly AsyncDrawingMap _map = new AsyncDrawingMap { Dock = DockStyle.Fill };
        private readonly PointStyle _grey = Mark(Grey);
        private readonly List<int> _timerSteps = new List<int>();

        public AsyncAnimationTests()
        {
            _map.CurrentExtent = new RectangleShape(0, 100, 100, 0);
            _map.AnimationLegendStyle = LegendStyle();
            // Built afresh on each call from whatever LayerOverlays the map holds at that moment,
            // so overlays a test adds later are covered. Each overlay gets f0..f3 labelled by
            // LegendAt.
            _map.GetTimeStepInfo = step => _map.Overlays.OfType<LayerOverlay>().ToDictionary(
                overlay => overlay, overlay => Enumerable.Range(0, 4).ToDictionary(i => "f" + i, i => LegendAt(step, i)));
            _form.Controls.Add(_map);
            _form.Show();
            AsyncAnimationManager.AnimTimer = step => _timerSteps.Add((int)step);
        }

        public void Dispose()
        {
            // Deactivates first, then runs the message loop for the full 300 ms so work queued by
            // the last tick or drawing can run before the maps and callback are cleared.
            AsyncAnimationManager.ActivateAsyncAnimation(false);
            Pump(() => false, 300);
            AsyncAnimationManager.RegisterAsyncAnimationMaps(null);
            AsyncAnimationManager.AnimTimer = null;
            _form.Dispose();
        }

        // Step 0: f0, f3 "B"; step 1: f2 "B"; step 2: f1 "B"; then again. The others are "A".
        private static string LegendAt(int step, int index)
        {
            // The labels repeat every 3 steps, so step 3 labels exactly as step 0 and step 4 as
            // step 1.
            return (step + index) % 3 == 0 ? "B" : "A";
        }

        private static PointStyle Mark(Color color)
        {
            return new PointStyle(new GeoSolidBrush(new GeoColor(255, color.R, color.G, color.B)), 8);
        }

        private static ValueStyle LegendStyle()
        {
            return new ValueStyle { ColumnName = Legend, ValueItems = { new ValueItem("A", Mark(Red)), new ValueItem("B", Mark(Blue)) } };
        }

        /// <summary>
        /// Handles queued messages every 5 ms until done holds or the bound passes. It then checks
        /// done once more, so a condition met just as time runs out still counts.
        /// </summary>
        private static bool Pump(Func<bool> done, int boundInMilliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < boundInMilliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }

            return done();
        }

        private void WaitDrawn()
        {
            // The two extra DoEvents calls handle messages still queued when drawing ends, before
            // any pixel is read.
            Assert.True(Pump(() => !_map.AsyncDrawingOngoing));
            Application.DoEvents();
            Application.DoEvents();
        }

        private InMemoryFeatureLayer NewLayer(double y)
        {
            var layer = new InMemoryFeatureLayer();
            layer.ZoomLevelSet.ZoomLevel01.DefaultPointStyle = _grey;
            for (int i = 0; i < 4; i++)
            {
                var feature = new Feature("f" + i, new PointShape(10 + 20 * i, y));
                feature.ColumnValues[Legend] = "A";
                layer.InternalFeatures.Add(feature.Id, feature);
            }

            return layer;
        }

        private AsyncDrawingOverlay AddOverlay(params Layer[] layers)
        {
            var overlay = new AsyncDrawingOverlay { AsyncDrawing = true, EnableAnimation = true };
            foreach (Layer layer in layers)
            {
                overlay.Layers.Add(layer);
            }

            _map.Overlays.Add(overlay);
            return overlay;
        }

        private void Activate(int steps, int intervalInMilliseconds)
        {
            _map.RegisterAsyncOverlays();
            AsyncAnimationManager.RegisterAsyncAnimationMaps(new[] { _map });
            AsyncAnimationManager.ActivateAsyncAnimation(true, steps, intervalInMilliseconds);
            WaitDrawn();
        }

        private Color ColorAt(int index, double y)
        {
            using (var bitmap = new Bitmap(200, 200))
            {
                _map.DrawToBitmap(bitmap, new Rectangle(0, 0, 200, 200));
                // Feature index 1 at y = 50 is read at pixel (60, 100), the centre of its 8-pixel
                // mark.
                return Color.FromArgb(bitmap.GetPixel(20 + 40 * index, (int)(200 - 2 * y)).ToArgb());
            }
        }

        private static void AssertStep(InMemoryFeatureLayer layer, int step)
        {
            Assert.Equal(Enumerable.Range(0, 4).Select(i => LegendAt(step, i)), layer.InternalFeatures.Select(f => f.ColumnValues[Legend]));
        }

        private static InMemoryFeatureLayer DiffLayer(LayerOverlay overlay, params Layer[] own)
        {
            // Single demands exactly one InMemoryFeatureLayer outside own. Finding none, or more
            // than one, fails the test instead of picking one.
            return overlay.Layers.OfType<InMemoryFeatureLayer>().Single(layer => !own.Contains(layer));
        }

        [Fact]
        public void AsyncOverlayIsDrawnOnABackgroundThreadAndShownWhenDone()
        {
            // This overlay leaves AsyncDrawing and EnableAnimation unset. It is expected to be
            // drawn during Refresh itself, while the other overlay waits for the background work.
            var syncOverlay = new AsyncDrawingOverlay();
            syncOverlay.Layers.Add(NewLayer(20));
            _map.Overlays.Add(syncOverlay);
            var asyncOverlay = AddOverlay(NewLayer(50));
            _map.RegisterAsyncOverlays();

            _map.Refresh();

            Assert.True(_map.AsyncDrawingOngoing);
            Assert.Equal(Grey, ColorAt(0, 20));
            Assert.NotEqual(Grey, ColorAt(0, 50));
            WaitDrawn();
            Assert.Equal(new[] { Grey, Grey, Grey, Grey }, Enumerable.Range(0, 4).Select(i => ColorAt(i, 50)));

            // The layers may change on the UI thread while the worker draws.
            var emptyLayer = new InMemoryFeatureLayer();
            // The 20000 entries, all the same empty layer, make the next background drawing long
            // enough for the loop below to add and remove layers while it runs. The drawing is
            // still expected to finish with f3 grey.
            for (int i = 0; i < 20000; i++)
            {
                asyncOverlay.Layers.Add(emptyLayer);
            }

            _map.Refresh();
            var watch = Stopwatch.StartNew();
            while (_map.AsyncDrawingOngoing && watch.ElapsedMilliseconds < 10000)
            {
                asyncOverlay.Layers.Add(emptyLayer);
                asyncOverlay.Layers.RemoveAt(asyncOverlay.Layers.Count - 1);
            }

            WaitDrawn();
            Assert.Equal(Grey, ColorAt(3, 50));
        }

        [Fact]
        public void ActivatingPutsTheLegendStyleInPlaceOfTheDefaultStylesAndDeactivatingGivesThemBack()
        {
            var ownLegend = LegendStyle();
            var first = NewLayer(20);
            var firstOverlay = AddOverlay(first);
            // The overlay's own legend style is expected to win over the map's
            // AnimationLegendStyle, which the second overlay falls back to.
            firstOverlay.AnimLengendStyle = ownLegend;
            var second = NewLayer(50);
            var secondOverlay = AddOverlay(second);

            // A 60000 ms interval leaves no time for a timer step during the test, so what is seen
            // is step 0.
            Activate(3, 60000);

            Assert.Equal(new Style[] { ownLegend }, first.ZoomLevelSet.ZoomLevel01.CustomStyles);
            Assert.Equal(new Style[] { _map.AnimationLegendStyle }, second.ZoomLevelSet.ZoomLevel01.CustomStyles);
            Assert.Null(first.ZoomLevelSet.ZoomLevel01.DefaultPointStyle);
            Assert.NotNull(DiffLayer(secondOverlay, second));
            // Step 0 labels f0 "B" and f1 "A", so the second overlay's marks turn blue and red in
            // place of grey.
            Assert.Equal(new[] { Blue, Red }, new[] { ColorAt(0, 50), ColorAt(1, 50) });

            AsyncAnimationManager.ActivateAsyncAnimation(false);

            // Deactivating is expected to bring back the very same default style object, clear the
            // custom styles and take the extra layer out of the overlay.
            Assert.Same(_grey, first.ZoomLevelSet.ZoomLevel01.DefaultPointStyle);
            Assert.Empty(first.ZoomLevelSet.ZoomLevel01.CustomStyles);
            Assert.Equal(new Layer[] { first }, firstOverlay.Layers);
        }

        [Fact]
        public void SteppingRelabelsEveryFeatureAndPutsTheChangedOnesInTheDiffLayer()
        {
            var layer = NewLayer(50);
            var overlay = AddOverlay(layer);
            var titleSteps = new List<int>();
            _map.UpdateAnimationTimeStepTitle = (step, drawingTime) => titleSteps.Add(step);
            Activate(4, 60000);
            var diff = DiffLayer(overlay, layer);

            // From step 0 (f0 B, f1 A, f2 A, f3 B) to step 2 (only f1 B), f0, f1 and f3 change and
            // f2 does not, so the diff layer holds those three.
            Assert.True(AsyncAnimationManager.AnimToStep(2));
            AssertStep(layer, 2);
            Assert.Equal(new[] { "f0", "f1", "f3" }, diff.InternalFeatures.Select(f => f.Id));
            Assert.Equal(2, _timerSteps.Last());
            Assert.Equal(2, titleSteps.Last());

            AsyncAnimationManager.AnimStepForward();
            AssertStep(layer, 3);
            // Step 3 labels as step 0, so going from 2 to 3 changes the same three features back.
            Assert.Equal(new[] { "f0", "f1", "f3" }, diff.InternalFeatures.Select(f => f.Id));
            AsyncAnimationManager.AnimStepBackward();
            AssertStep(layer, 2);

            Assert.False(AsyncAnimationManager.AnimToStep(-1));
            Assert.False(AsyncAnimationManager.AnimToStep(4));
            AssertStep(layer, 2);
            Assert.True(AsyncAnimationManager.AnimToStep(3));
            AsyncAnimationManager.AnimStepForward();
            AssertStep(layer, 3);
            Assert.True(AsyncAnimationManager.AnimToStep(0));
            AsyncAnimationManager.AnimStepBackward();
            AssertStep(layer, 0);
            // The last timer report is expected to be 0, so stepping back from the first step does
            // not wrap to step 3.
            Assert.Equal(0, _timerSteps.Last());
        }

        [Fact]
        public void PlayingRunsEveryStepOnTheTimerThenGoesBackToTheFirst()
        {
            var layer = NewLayer(50);
            AddOverlay(layer);
            Assert.False(AsyncAnimationManager.AnimStart());
            Activate(4, 20);
            bool finished = false;
            EventHandler<EventArgs> onFinished = (sender, e) => finished = true;
            AsyncAnimationManager.AnimationFinished += onFinished;
            try
            {
                Assert.True(AsyncAnimationManager.AnimStart());
                Assert.True(Pump(() => finished));
            }
            finally
            {
                AsyncAnimationManager.AnimationFinished -= onFinished;
            }

            // Playing is expected to report each of the 4 steps once, then 0 again as it ends back
            // on the first step.
            Assert.Equal(new[] { 0, 1, 2, 3, 0 }, _timerSteps);
            AssertStep(layer, 0);
        }

        [Fact]
        public void PauseHoldsTheStepAndStopGoesBackToTheFirst()
        {
            var layer = NewLayer(50);
            AddOverlay(layer);
            Activate(1000, 20);
            Assert.False(AsyncAnimationManager.AnimPause());

            Assert.True(AsyncAnimationManager.AnimStart());
            Assert.True(Pump(() => _timerSteps.Last() >= 3));
            Assert.True(AsyncAnimationManager.AnimPause());
            // The first 300 ms lets a tick already under way land, so held is the step playing
            // stopped at. The second 300 ms checks that no further step comes.
            Pump(() => false, 300);
            int held = _timerSteps.Last();
            Pump(() => false, 300);
            Assert.Equal(held, _timerSteps.Last());
            AssertStep(layer, held);

            Assert.True(AsyncAnimationManager.AnimStop());
            AssertStep(layer, 0);
            Assert.Equal(0, _timerSteps.Last());
        }

        [Fact]
        public void SpeedChangesOnlyWhilePlayingAndNotUnderTheShortestInterval()
        {
            AddOverlay(NewLayer(50));
            Activate(1000, 400);
            Assert.False(AsyncAnimationManager.AnimSpeedup());
            Assert.False(AsyncAnimationManager.AnimSlowdown());

            Assert.True(AsyncAnimationManager.AnimStart());
            Assert.True(AsyncAnimationManager.AnimSlowdown());
            // Starting from 400 ms and after one slowdown, four speedups are accepted and the
            // fifth is refused at the shortest interval.
            var taken = Enumerable.Range(0, 5).Select(i => AsyncAnimationManager.AnimSpeedup()).ToList();

            Assert.Equal(new[] { true, true, true, true, false }, taken);
        }

        [Fact]
        public void PlayingDrawsOnlyTheDiffLayerUntilTheExtentChangesAndAnAnimationLayerIsTheOnlyOneShown()
        {
            var layer = NewLayer(50);
            var overlay = AddOverlay(layer);
            var animationLayer = NewLayer(20);
            var otherLayer = NewLayer(80);
            var partOverlay = AddOverlay(animationLayer, otherLayer);
            partOverlay.AnimationLayer = animationLayer;
            Activate(1000, 60000);
            var diff = DiffLayer(overlay, layer);
            Assert.True(layer.IsVisible && animationLayer.IsVisible);
            // With AnimationLayer set, the overlay is expected to show only that layer, and the
            // plain overlay its original layer, while the diff layer stays hidden until playing.
            Assert.False(diff.IsVisible || otherLayer.IsVisible);

            Assert.True(AsyncAnimationManager.AnimStart());
            WaitDrawn();

            Assert.False(layer.IsVisible || animationLayer.IsVisible || otherLayer.IsVisible);
            Assert.True(diff.IsVisible);
            // Playing moves to step 1, where only f2 is "B". Only the diff layer is drawn, giving
            // red, red, blue at y = 50.
            Assert.Equal(new[] { Red, Red, Blue }, Enumerable.Range(0, 3).Select(i => ColorAt(i, 50)));
            AssertStep(animationLayer, 1);
            // Only the AnimationLayer is relabelled; the overlay's other layer keeps its "A"
            // values.
            Assert.All(otherLayer.InternalFeatures, feature => Assert.Equal("A", feature.ColumnValues[Legend]));

            // Setting the extent, even to the same rectangle, is expected to show the full layer
            // again in place of the diff layer.
            _map.CurrentExtent = new RectangleShape(0, 100, 100, 0);
            Assert.True(layer.IsVisible);
            Assert.False(diff.IsVisible);
        }
    }
}
