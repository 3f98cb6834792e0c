// A plain stand-in for ThinkGeo MapSuite Desktop Edition (namespace ThinkGeo.MapSuite.Core), written from this
// library's calls. It draws point features with GDI+, the world extent stretched over the bitmap: no projections,
// zoom scales, tiles or file formats.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace ThinkGeo.MapSuite.Core
{
    public enum GeographyUnit
    {
        DecimalDegree
    }

    public enum DrawingLevel
    {
        LevelOne
    }

    public enum ApplyUntilZoomLevel
    {
        Level20
    }

    public class GeoCollection<T> : Collection<T>
    {
        // Nothing here looks an item up by its key, so only the order of the items is kept.
        public void Add(string key, T item)
        {
            Add(item);
        }
    }

    public struct GeoColor
    {
        public GeoColor(int alpha, int red, int green, int blue)
        {
            Color = System.Drawing.Color.FromArgb(alpha, red, green, blue);
        }

        internal Color Color { get; }

        public static class StandardColors
        {
            public static GeoColor Transparent
            {
                get { return new GeoColor(0, 0, 0, 0); }
            }
        }
    }

    public class GeoSolidBrush
    {
        public GeoSolidBrush(GeoColor color)
        {
            Color = color;
        }

        internal GeoColor Color { get; }
    }

    public class PointShape
    {
        public PointShape(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class RectangleShape
    {
        public RectangleShape(double upperLeftX, double upperLeftY, double lowerRightX, double lowerRightY)
        {
            MinX = upperLeftX;
            MaxY = upperLeftY;
            MaxX = lowerRightX;
            MinY = lowerRightY;
        }

        internal double MinX { get; }

        internal double MinY { get; }

        internal double MaxX { get; }

        internal double MaxY { get; }

        public PointShape LowerLeftPoint
        {
            get { return new PointShape(MinX, MinY); }
        }

        public PointShape UpperLeftPoint
        {
            get { return new PointShape(MinX, MaxY); }
        }

        public PointShape LowerRightPoint
        {
            get { return new PointShape(MaxX, MinY); }
        }

        public PointShape GetCenterPoint()
        {
            return new PointShape((MinX + MaxX) / 2, (MinY + MaxY) / 2);
        }

        public RectangleShape CloneDeep()
        {
            return new RectangleShape(MinX, MaxY, MaxX, MinY);
        }
    }

    public static class ExtentHelper
    {
        public static float GetScreenDistanceBetweenTwoWorldPoints(RectangleShape worldExtent, PointShape first,
            PointShape second, float screenWidth, float screenHeight)
        {
            PointF a = ToScreen(worldExtent, first, screenWidth, screenHeight);
            PointF b = ToScreen(worldExtent, second, screenWidth, screenHeight);
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        internal static PointF ToScreen(RectangleShape worldExtent, PointShape point, float screenWidth, float screenHeight)
        {
            return new PointF(
                (float)((point.X - worldExtent.MinX) / (worldExtent.MaxX - worldExtent.MinX) * screenWidth),
                (float)((worldExtent.MaxY - point.Y) / (worldExtent.MaxY - worldExtent.MinY) * screenHeight));
        }
    }

    public class Feature
    {
        public Feature(string id, PointShape point)
        {
            Id = id;
            Point = point;
        }

        public string Id { get; }

        public Dictionary<string, string> ColumnValues { get; } = new Dictionary<string, string>();

        internal PointShape Point { get; }
    }

    public class FeatureSourceColumn
    {
        public FeatureSourceColumn(string columnName)
        {
            ColumnName = columnName;
        }

        public string ColumnName { get; }
    }

    public abstract class Style
    {
        internal abstract void Draw(Feature feature, GeoCanvas canvas);
    }

    public class PointStyle : Style
    {
        private readonly GeoSolidBrush _fillBrush;
        private readonly int _size;

        public PointStyle(GeoSolidBrush fillBrush, int size)
        {
            _fillBrush = fillBrush;
            _size = size;
        }

        internal override void Draw(Feature feature, GeoCanvas canvas)
        {
            canvas.FillMark(feature.Point, _size, _fillBrush.Color);
        }
    }

    // Kept and given back by the library; there are no line or area features here to draw with them.
    public class LineStyle
    {
    }

    public class AreaStyle
    {
    }

    public class ValueItem
    {
        public ValueItem(string value, PointStyle pointStyle)
        {
            Value = value;
            PointStyle = pointStyle;
        }

        internal string Value { get; }

        internal PointStyle PointStyle { get; }
    }

    public class ValueStyle : Style
    {
        public string ColumnName { get; set; }

        public Collection<ValueItem> ValueItems { get; } = new Collection<ValueItem>();

        internal override void Draw(Feature feature, GeoCanvas canvas)
        {
            if (!feature.ColumnValues.TryGetValue(ColumnName, out string value))
            {
                return;
            }

            foreach (ValueItem item in ValueItems)
            {
                if (item.Value == value)
                {
                    item.PointStyle.Draw(feature, canvas);
                }
            }
        }
    }

    public class ZoomLevel
    {
        public ApplyUntilZoomLevel ApplyUntilZoomLevel { get; set; }

        public GeoCollection<Style> CustomStyles { get; } = new GeoCollection<Style>();

        public PointStyle DefaultPointStyle { get; set; }

        public LineStyle DefaultLineStyle { get; set; }

        public AreaStyle DefaultAreaStyle { get; set; }
    }

    public class ZoomLevelSet
    {
        public ZoomLevel ZoomLevel01 { get; } = new ZoomLevel();
    }

    public abstract class Layer
    {
        public bool IsVisible { get; set; } = true;

        // An in-memory layer has no source to open or close.
        public void Open()
        {
        }

        public void Close()
        {
        }

        internal void Draw(GeoCanvas canvas)
        {
            if (IsVisible)
            {
                DrawCore(canvas);
            }
        }

        internal abstract void DrawCore(GeoCanvas canvas);
    }

    public class InMemoryFeatureLayer : Layer
    {
        public GeoCollection<Feature> InternalFeatures { get; } = new GeoCollection<Feature>();

        public GeoCollection<FeatureSourceColumn> Columns { get; } = new GeoCollection<FeatureSourceColumn>();

        public ZoomLevelSet ZoomLevelSet { get; } = new ZoomLevelSet();

        internal override void DrawCore(GeoCanvas canvas)
        {
            // Only ZoomLevel01 exists here, and it draws at every extent; ApplyUntilZoomLevel is
            // kept but never read. In MapSuite a zoom level's styles apply only at its own scale
            // unless ApplyUntilZoomLevel stretches them over deeper levels.
            ZoomLevel zoomLevel = ZoomLevelSet.ZoomLevel01;
            foreach (Feature feature in InternalFeatures)
            {
                if (zoomLevel.DefaultPointStyle != null)
                {
                    zoomLevel.DefaultPointStyle.Draw(feature, canvas);
                }

                foreach (Style style in zoomLevel.CustomStyles)
                {
                    style.Draw(feature, canvas);
                }
            }
        }
    }

    public class GeoImage
    {
        internal GeoImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal Bitmap Bitmap { get; }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    public class GeoCanvas
    {
        private Graphics _graphics;

        public RectangleShape CurrentWorldExtent { get; private set; }

        public float Width { get; private set; }

        public float Height { get; private set; }

        public GeographyUnit MapUnit { get; private set; }

        public void BeginDrawing(object nativeImage, RectangleShape worldExtent, GeographyUnit drawingMapUnit)
        {
            Bitmap bitmap = (Bitmap)nativeImage;
            _graphics = Graphics.FromImage(bitmap);
            CurrentWorldExtent = worldExtent;
            Width = bitmap.Width;
            Height = bitmap.Height;
            MapUnit = drawingMapUnit;
        }

        public void EndDrawing()
        {
            _graphics.Dispose();
            _graphics = null;
        }

        public void DrawWorldImage(GeoImage image, double centerXInWorld, double centerYInWorld, float imageScreenWidth,
            float imageScreenHeight, DrawingLevel drawingLevel)
        {
            PointF center = ExtentHelper.ToScreen(CurrentWorldExtent, new PointShape(centerXInWorld, centerYInWorld), Width, Height);
            _graphics.DrawImage(image.Bitmap, center.X - imageScreenWidth / 2, center.Y - imageScreenHeight / 2,
                imageScreenWidth, imageScreenHeight);
        }

        public void DrawWorldImageWithoutScaling(GeoImage image, double centerXInWorld, double centerYInWorld,
            DrawingLevel drawingLevel)
        {
            DrawWorldImage(image, centerXInWorld, centerYInWorld, image.Bitmap.Width, image.Bitmap.Height, drawingLevel);
        }

        public GeoImage ToGeoImage(object nativeImage)
        {
            return new GeoImage(new Bitmap((Bitmap)nativeImage));
        }

        internal void Fill(GeoColor color)
        {
            using (var brush = new SolidBrush(color.Color))
            {
                _graphics.FillRectangle(brush, 0, 0, Width, Height);
            }
        }

        internal void FillMark(PointShape point, int size, GeoColor color)
        {
            PointF center = ExtentHelper.ToScreen(CurrentWorldExtent, point, Width, Height);
            using (var brush = new SolidBrush(color.Color))
            {
                _graphics.FillRectangle(brush, center.X - size / 2f, center.Y - size / 2f, size, size);
            }
        }
    }

    public class MapEngine
    {
        public GeoSolidBrush BackgroundFillBrush { get; set; }

        public RectangleShape CurrentExtent { get; set; }

        public GeoCollection<Layer> StaticLayers { get; } = new GeoCollection<Layer>();

        public GeoCanvas Canvas { get; } = new GeoCanvas();

        public void OpenAllLayers()
        {
            foreach (Layer layer in StaticLayers)
            {
                layer.Open();
            }
        }

        public void CloseAllLayers()
        {
            foreach (Layer layer in StaticLayers)
            {
                layer.Close();
            }
        }

        // Draws over what the image already holds.
        public void DrawStaticLayers(Bitmap image, GeographyUnit unit)
        {
            Canvas.BeginDrawing(image, CurrentExtent, unit);
            try
            {
                if (BackgroundFillBrush != null)
                {
                    Canvas.Fill(BackgroundFillBrush.Color);
                }

                foreach (Layer layer in StaticLayers)
                {
                    layer.Draw(Canvas);
                }
            }
            finally
            {
                Canvas.EndDrawing();
            }
        }
    }
}
