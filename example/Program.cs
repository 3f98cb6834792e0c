/*
 * Runs a WinForms demo of AsyncAnimationManager on a 12 by 6 grid of point features whose legend
 * value moves along the columns. Main fills one layer and gives the map a value style for the Low,
 * Mid and High labels. It also gives the map a callback that returns each step's labels, and wires
 * toolbar buttons to the manager's playback calls. The manager is registered and started only once
 * the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LANNOLOR.MapSuite.DesktopEdition;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.DesktopEdition;

namespace LANNOLOR.MapSuite.Example
{
    // A grid of points; a crest of "High" values moves across it one column a step.
    internal static class Program
    {
        private const int Columns = 12;
        private const int Rows = 6;
        private const string Legend = AsyncAnimationManager.AnimationLegendColumnName;

        /// <summary>
        /// Labels by distance from the step's column and ignores the row: at step 3, column 3 is
        /// High, columns 2 and 4 are Mid, and every other column is Low.
        /// </summary>
        private static string LegendAt(int step, int column)
        {
            int distance = Math.Abs(column - step);
            return distance == 0 ? "High" : distance == 1 ? "Mid" : "Low";
        }

        private static Dictionary<string, string> StepLegends(int step)
        {
            var legends = new Dictionary<string, string>();
            for (int column = 0; column < Columns; column++)
            {
                for (int row = 0; row < Rows; row++)
                {
                    // Keys look like "3-5" (column 3, row 5). Main splits them back into the
                    // point's coordinates and uses them as feature ids, so each step's dictionary
                    // names all 72 features.
                    legends[column + "-" + row] = LegendAt(step, column);
                }
            }

            return legends;
        }

        private static PointStyle Mark(int red, int green, int blue)
        {
            return new PointStyle(new GeoSolidBrush(new GeoColor(255, red, green, blue)), 14);
        }

        [STAThread]
        private static void Main()
        {
            var layer = new InMemoryFeatureLayer();
            layer.ZoomLevelSet.ZoomLevel01.DefaultPointStyle = Mark(150, 150, 150);
            foreach (KeyValuePair<string, string> legend in StepLegends(0))
            {
                string[] place = legend.Key.Split('-');
                var feature = new Feature(legend.Key, new PointShape(int.Parse(place[0]), int.Parse(place[1])));
                feature.ColumnValues[Legend] = legend.Value;
                layer.InternalFeatures.Add(feature.Id, feature);
            }

            var overlay = new AsyncDrawingOverlay { AsyncDrawing = true, EnableAnimation = true };
            overlay.Layers.Add(layer);

            var form = new Form { Text = "AsyncAnimation example", Width = 640, Height = 400 };
            // Upper left is (-1, 6) and lower right is (12, -1). The points run from x 0 to 11 and
            // y 0 to 5, so the extent leaves one unit of margin on every side.
            var map = new AsyncDrawingMap { Dock = DockStyle.Fill, CurrentExtent = new RectangleShape(-1, Rows, Columns, -1) };
            map.Overlays.Add(overlay);
            map.AnimationLegendStyle = new ValueStyle
            {
                ColumnName = Legend,
                ValueItems =
                {
                    new ValueItem("Low", Mark(40, 90, 220)),
                    new ValueItem("Mid", Mark(240, 200, 40)),
                    new ValueItem("High", Mark(220, 40, 40)),
                },
            };
            map.GetTimeStepInfo = step => new Dictionary<LayerOverlay, Dictionary<string, string>> { { overlay, StepLegends(step) } };
            map.UpdateAnimationTimeStepTitle = (step, drawingTime) =>
                form.Text = "Step " + (step + 1) + " of " + Columns + ", drawn in " + drawingTime + " ms";
            AsyncAnimationManager.AnimTimer = step => Console.WriteLine("Step " + ((int)step + 1));
            AsyncAnimationManager.AnimationFinished += (sender, e) => Console.WriteLine("Animation finished");

            var tools = new ToolStrip();
            var animation = new ToolStripButton("Animation") { CheckOnClick = true, Checked = true };
            animation.Click += (sender, e) =>
            {
                // CheckOnClick flips Checked before Click is raised. Unchecking the button
                // therefore passes false and deactivates, and checking it again activates with 12
                // steps and a 500 ms interval.
                AsyncAnimationManager.ActivateAsyncAnimation(animation.Checked, Columns, 500);
                map.Refresh();
            };
            tools.Items.Add(animation);
            // The bool each call returns is dropped. The tests expect false when a call has no
            // effect, such as Play before activation or Faster at the shortest interval.
            tools.Items.Add(new ToolStripButton("Play", null, (sender, e) => AsyncAnimationManager.AnimStart()));
            tools.Items.Add(new ToolStripButton("Pause", null, (sender, e) => AsyncAnimationManager.AnimPause()));
            tools.Items.Add(new ToolStripButton("Stop", null, (sender, e) => AsyncAnimationManager.AnimStop()));
            tools.Items.Add(new ToolStripButton("Back", null, (sender, e) => AsyncAnimationManager.AnimStepBackward()));
            tools.Items.Add(new ToolStripButton("Forward", null, (sender, e) => AsyncAnimationManager.AnimStepForward()));
            tools.Items.Add(new ToolStripButton("Faster", null, (sender, e) => AsyncAnimationManager.AnimSpeedup()));
            tools.Items.Add(new ToolStripButton("Slower", null, (sender, e) => AsyncAnimationManager.AnimSlowdown()));
            // The map goes in before the toolbar because WinForms docks the last-added control
            // first. The toolbar takes the top edge and the filled map gets the rest instead of
            // lying under it.
            form.Controls.Add(map);
            form.Controls.Add(tools);

            form.Shown += (sender, e) =>
            {
                map.RegisterAsyncOverlays();
                AsyncAnimationManager.RegisterAsyncAnimationMaps(new[] { map });
                AsyncAnimationManager.ActivateAsyncAnimation(true, Columns, 500);
                map.Refresh();
            };
            Application.Run(form);
        }
    }
}
