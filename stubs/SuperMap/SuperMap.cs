// Stand-in for the SuperMap iClient for Silverlight library (SuperMap.Web.*): what src/ and its XAML use, with no rendering.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SuperMap.Web.Actions;
using SuperMap.Web.Core;
using SuperMap.Web.iServerJava6R;
using SuperMap.Web.Mapping;
using SuperMap.Web.Service;

namespace SuperMap.Web.Core
{
    public record struct Point2D(double X, double Y)
    {
        public static readonly Point2D Empty = new Point2D(double.NaN, double.NaN);

        [JsonIgnore]
        public bool IsEmpty => double.IsNaN(X);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.####},{1:0.####}", X, Y);
    }

    public record struct Rectangle2D(double Left, double Bottom, double Right, double Top)
    {
        public double Width => Right - Left;
        public Point2D Center => new Point2D((Left + Right) / 2, (Bottom + Top) / 2);
        public bool IsEmpty => !(Width > 0 && Top > Bottom);

        public override string ToString() => new Point2D(Left, Bottom) + " " + new Point2D(Right, Top);
    }

    public abstract class Geometry
    {
        public List<List<Point2D>> Parts { get; } = new List<List<Point2D>>();
    }

    public class GeoLine : Geometry
    {
    }

    public class GeoRegion : Geometry
    {
    }

    public class CoordinateReferenceSystem
    {
        public CoordinateReferenceSystem(int wkid) => WKID = wkid;

        public int WKID { get; }
    }

    public enum Unit { Unknown, Mixed, Meter, CentiMeter, DeciMeter, MilliMeter, KiloMeter, Foot, Inch, Mile, Yard, Degree, Minute, Second, Radian }
}

namespace SuperMap.Web.Mapping
{
    public class Map : Control
    {
        // Map units are metres, a pixel is 1/96 inch.
        const double MetresAPixel = 0.0254 / 96;
        Rectangle2D viewBounds;

        public Map() => Layers.CollectionChanged += Layers_CollectionChanged;

        public ObservableCollection<Layer> Layers { get; } = new ObservableCollection<Layer>();
        public double[] Scales { get; set; }
        public Rectangle2D Bounds { get; private set; }
        public MapAction Action { get; set; }
        public double Scale => viewBounds.IsEmpty ? 0 : MetresAPixel * Width / viewBounds.Width;
        public event EventHandler<ViewBoundsEventArgs> ViewBoundsChanged;

        public Rectangle2D ViewBounds
        {
            get { return viewBounds; }
            set
            {
                ViewBoundsEventArgs e = new ViewBoundsEventArgs(viewBounds, viewBounds = value);
                ViewBoundsChanged?.Invoke(this, e);
            }
        }

        public void ZoomToScale(double scale, Point2D center)
        {
            Point2D c = center.IsEmpty ? viewBounds.Center : center;
            double dx = MetresAPixel / scale * Width / 2, dy = MetresAPixel / scale * Height / 2;
            ViewBounds = new Rectangle2D(c.X - dx, c.Y - dy, c.X + dx, c.Y + dy);
        }

        public Point2D ScreenToMap(Point screenPoint)
        {
            double resolution = viewBounds.Width / Width;
            return new Point2D(viewBounds.Left + screenPoint.X * resolution, viewBounds.Top - screenPoint.Y * resolution);
        }

        // The plug-in's side: "down", "up", "dbl" (a double-click) or "move" at a pixel.
        public void OnMouse(string kind, Point p)
        {
            Action?.OnMouse(kind, p);
            if (kind == "move")
                OnMouseMove(new MouseEventArgs(p));
        }

        void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Layer layer in e.NewItems ?? new Layer[0])
            {
                layer.Initialized += layer_Initialized;
                Deployment.Current.Dispatcher.BeginInvoke(layer.Initialize);
            }
        }

        // The first layer with bounds gives the map its bounds, and its view where it has none.
        void layer_Initialized(object sender, EventArgs e)
        {
            Rectangle2D bounds = ((Layer)sender).Bounds;
            if (Bounds.IsEmpty && !bounds.IsEmpty)
            {
                Bounds = bounds;
                if (viewBounds.IsEmpty)
                    ViewBounds = bounds;
            }
        }
    }

    public record ViewBoundsEventArgs(Rectangle2D OldViewBounds, Rectangle2D NewViewBounds);

    public abstract class Layer
    {
        public event EventHandler<EventArgs> Initialized;
        public Rectangle2D Bounds { get; protected set; }

        internal virtual void Initialize() => OnInitialized();

        protected void OnInitialized() => Initialized?.Invoke(this, EventArgs.Empty);
    }

    public class TiledDynamicRESTLayer : Layer
    {
        public string Url { get; set; }
        public int TileSize { get; set; }
        public string LayersID { get; set; }
        public CoordinateReferenceSystem CRS { get; set; }

        // Ready when the map's status answers, with the bounds it gives.
        internal override void Initialize() => Rest.Get(Url + ".json", json =>
        {
            Bounds = Rest.Read<GetMapStatusResult>(json).Bounds;
            OnInitialized();
        }, null);
    }

    public class FeaturesLayer : Layer
    {
    }

    public class ElementsLayer : Layer
    {
        public List<KeyValuePair<UIElement, Point2D>> Children { get; } = new List<KeyValuePair<UIElement, Point2D>>();

        public void AddChild(UIElement element) => AddChild(element, Point2D.Empty);
        public void AddChild(UIElement element, Point2D position) => Children.Add(KeyValuePair.Create(element, position));
    }
}

namespace SuperMap.Web.Actions
{
    public abstract class MapAction
    {
        protected MapAction(Map map) => Map = map;

        protected Map Map { get; }

        internal abstract void OnMouse(string kind, Point p);
    }

    // A click zooms about its point to the next of the map's scales, or by a factor of 2 where it has none.
    public class ZoomIn : MapAction
    {
        protected bool zoomIn = true;

        public ZoomIn(Map map) : base(map)
        {
        }

        internal override void OnMouse(string kind, Point p)
        {
            if (kind != "up")
                return;
            double s = Map.Scale, next = (Map.Scales?.Length ?? 0) == 0 ? (zoomIn ? s * 2 : s / 2)
                : zoomIn ? Map.Scales.Where(x => x > s * 1.000001).DefaultIfEmpty(s).Min() : Map.Scales.Where(x => x < s / 1.000001).DefaultIfEmpty(s).Max();
            Point2D at = Map.ScreenToMap(p), c = Map.ViewBounds.Center;
            Map.ZoomToScale(next, new Point2D(at.X + (c.X - at.X) * s / next, at.Y + (c.Y - at.Y) * s / next));
        }
    }

    public class ZoomOut : ZoomIn
    {
        public ZoomOut(Map map) : base(map) => zoomIn = false;
    }

    public class Pan : MapAction
    {
        Point? from;

        public Pan(Map map) : base(map)
        {
        }

        internal override void OnMouse(string kind, Point p)
        {
            if (kind == "down")
                from = p;
            else if (from != null)
            {
                Point2D a = Map.ScreenToMap(from.Value), b = Map.ScreenToMap(p);
                Rectangle2D v = Map.ViewBounds;
                Map.ViewBounds = new Rectangle2D(v.Left + a.X - b.X, v.Bottom + a.Y - b.Y, v.Right + a.X - b.X, v.Top + a.Y - b.Y);
                from = kind == "up" ? null : p;
            }
        }
    }

    // Clicks add points, a double-click adds the last and finishes; too few points give no geometry.
    public class DrawLine : MapAction
    {
        readonly List<Point2D> points = new List<Point2D>();

        public DrawLine(Map map) : base(map)
        {
        }

        public event EventHandler<DrawEventArgs> DrawCompleted;

        internal virtual Geometry Finish(List<Point2D> points) => points.Count < 2 ? null : new GeoLine { Parts = { points } };

        internal override void OnMouse(string kind, Point p)
        {
            if (kind == "down" || kind == "dbl")
                points.Add(Map.ScreenToMap(p));
            if (kind != "dbl")
                return;
            Geometry geometry = Finish(points.ToList());
            points.Clear();
            DrawCompleted?.Invoke(this, new DrawEventArgs(geometry, geometry == null ? null : new DrawnShape { Geometry = geometry }, false));
        }
    }

    public class DrawPolygon : DrawLine
    {
        public DrawPolygon(Map map) : base(map)
        {
        }

        // The ring is closed: its last point is its first.
        internal override Geometry Finish(List<Point2D> points) => points.Count < 3 ? null : new GeoRegion { Parts = { points.Append(points[0]).ToList() } };
    }

    public record DrawEventArgs(Geometry Geometry, UIElement Element, bool Canceled);

    public class DrawnShape : FrameworkElement
    {
        public Geometry Geometry { get; set; }
    }
}

namespace SuperMap.Web.iServerJava6R
{
    static class Rest
    {
        static readonly HttpClient client = new HttpClient();

        // Sent when the dispatcher runs it, after the call that asked.
        public static void Get(string url, Action<string> done, Action<Exception> failed) => Deployment.Current.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                done(client.GetStringAsync(url).GetAwaiter().GetResult());
            }
            catch (HttpRequestException e) when (failed != null)
            {
                failed(e);
            }
        });

        public static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web);
    }

    public class GetMapStatusService
    {
        readonly string url;

        public GetMapStatusService(string url) => this.url = url + ".json";

        public GetMapStatusService(string url, int wkid) => this.url = url + ".json?prjCoordSys=" + Uri.EscapeDataString("{\"epsgCode\":" + wkid + "}");

        public event EventHandler<GetMapStatusEventArgs> ProcessCompleted;

        public void ProcessAsync() => Rest.Get(url, json => ProcessCompleted?.Invoke(this, new GetMapStatusEventArgs(Rest.Read<GetMapStatusResult>(json))), null);
    }

    public record GetMapStatusEventArgs(GetMapStatusResult Result);

    public record GetMapStatusResult(double Scale, List<double> VisibleScales, bool VisibleScalesEnabled, Rectangle2D Bounds);

    public class MeasureParameters
    {
        public Geometry Geometry { get; set; }
    }

    public class MeasureService
    {
        readonly string url;

        public MeasureService(string url) => this.url = url;

        public event EventHandler<MeasureEventArgs> ProcessCompleted;
        public event EventHandler<ServiceFailedEventArgs> Failed;

        public void ProcessAsync(MeasureParameters parameters)
        {
            string points = JsonSerializer.Serialize(parameters.Geometry.Parts[0], JsonSerializerOptions.Web);
            Rest.Get(url + (parameters.Geometry is GeoRegion ? "/area.json" : "/distance.json") + "?point2Ds=" + Uri.EscapeDataString(points),
                json => ProcessCompleted?.Invoke(this, new MeasureEventArgs(Rest.Read<MeasureResult>(json))), e => Failed?.Invoke(this, new ServiceFailedEventArgs(e)));
        }
    }

    public record MeasureEventArgs(MeasureResult Result);

    public record MeasureResult(double Distance, double Area, [property: JsonConverter(typeof(JsonStringEnumConverter))] Unit Unit);
}

namespace SuperMap.Web.Service
{
    public record ServiceFailedEventArgs(Exception Error);
}

namespace SuperMap.Web.Controls
{
    public class ScaleBar : Control
    {
        public Map Map { get; set; }
    }
}
