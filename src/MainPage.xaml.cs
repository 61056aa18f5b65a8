/*
 * Shows a SuperMap tiled map inside a Silverlight page and lets the user zoom, pan, and measure
 * lengths or areas drawn on it. The constructor parses the host's start-up strings and starts an
 * asynchronous map status request. Its reply sets the visible scales and adds the tiled layer and
 * a features layer. Each new layer's Initialized event then sets the first view. Each finished
 * drawing gets its own ElementsLayer with a close button and a label that a MeasureService reply
 * fills in, and the fields el, container and lastPosition carry that drawing's state between the
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SuperMap.Web.Actions;
using SuperMap.Web.Core;
using SuperMap.Web.iServerJava6R;
using SuperMap.Web.Mapping;
using SuperMap.Web.Service;

namespace code
{
    public partial class MainPage : UserControl
    {
        private TiledDynamicRESTLayer myLayer;
        private FeaturesLayer featuresLayer;
        /// <summary>
        /// Map point where the close button and the measure label of the latest drawing are placed.
        /// </summary>
        private Point2D lastPosition;
        private List<double> scales = new List<double>();
        private ElementsLayer el;
        private Border container;
        private Button close;
        private string url;
        private string layersID;
        /// <summary>
        /// Requested start scale; 0 means none was given.
        /// </summary>
        private double scale;
        private Point2D centerP;
        /// <summary>
        /// Stays 0 unless a positive EPSG code was passed, and later decides whether the layer gets
        /// a CRS.
        /// </summary>
        private int wkid;
        /// <summary>
        /// Scale reported by the map status reply, used by layer_Initialized when no start scale
        /// was given.
        /// </summary>
        private double layerScale;
        private int tileSize;

        public MainPage(string url, string layersID, string scale, string center, int wkid,int tileSize)
        {
            InitializeComponent();
            centerP = Point2D.Empty;
            // Exposes the map control to page script under the name MapControl.
            HtmlPage.RegisterScriptableObject("MapControl", MyMap);
            this.tileSize = tileSize;
            this.url = url;
            if (!string.IsNullOrEmpty(layersID))
            {
                // Space-separated IDs become a bracketed, comma-separated list, e.g. "1 2 3" gives
                // "[1,2,3]".
                string[] s = layersID.Split(' ');
                if (s.Length > 0)
                    this.layersID = "[" + string.Join(",", s) + "]";
            }
            // Parsed with the browser's culture, so the decimal separator must match it. A null
            // or empty value gives 0, which lets the layer handler fall back to the server scale.
            this.scale = string.IsNullOrEmpty(scale) ? 0 : Convert.ToDouble(scale,CultureInfo.CurrentCulture);
            if (!string.IsNullOrEmpty(center))
            {
                // The center string needs at least two space-separated numbers in the current
                // culture, e.g. "100.5 30.2" gives Point2D(100.5, 30.2).
                string[] s = center.Split(' ');
                centerP = new Point2D(Convert.ToDouble(s[0], CultureInfo.CurrentCulture), Convert.ToDouble(s[1], CultureInfo.CurrentCulture));
            }

            GetMapStatusService statusService;
            if (wkid > 0)
            {
                statusService = new GetMapStatusService(this.url,wkid);
                this.wkid = wkid;
            }
            else
            {
                statusService = new GetMapStatusService(this.url);
            }
            // Hooked before the request starts, so the layers added when the reply arrives get the
            // Initialized handler.
            MyMap.Layers.CollectionChanged += new NotifyCollectionChangedEventHandler(Layers_CollectionChanged);
            statusService.ProcessCompleted += new EventHandler<GetMapStatusEventArgs>(statusService_ProcessCompleted);
            statusService.ProcessAsync();

            // Invokes the page's mapLoaded script function right after the status request is
            // started, before any map layer exists.
            ScriptObject iframeFunction = HtmlPage.Window.GetProperty("mapLoaded") as ScriptObject;
            iframeFunction.InvokeSelf();
        }

        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Layer layer in e.NewItems)
                {
                    layer.Initialized += new EventHandler<EventArgs>(layer_Initialized);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
            }
        }

        /// <summary>
        /// The start scale wins when given. Otherwise the larger of the server's scale and the
        /// map's current scale is used, centered on centerP. Scales here are fractions, so 1/5000
        /// (0.0002) is larger and closer in than 1/10000 (0.0001).
        /// </summary>
        void layer_Initialized(object sender, EventArgs e)
        {
            if (scale > 0)
            {
                MyMap.ZoomToScale(scale, centerP);
            }
            else if (layerScale > MyMap.Scale)
            {
                MyMap.ZoomToScale(layerScale, centerP);
            }
            else if (layerScale <= MyMap.Scale)
            {
                MyMap.ZoomToScale(MyMap.Scale, centerP);
            }
        }

        void statusService_ProcessCompleted(object sender, GetMapStatusEventArgs e)
        {
            // Fixed zoom steps are only set when the server enables them and lists at least one.
            if (e.Result.VisibleScalesEnabled && e.Result.VisibleScales.Count > 0)
            {
                MyMap.Scales = e.Result.VisibleScales.ToArray();
            }
            if (wkid > 0)
            {
                myLayer = new TiledDynamicRESTLayer()
                {
                    TileSize = tileSize,
                    Url = url,
                    CRS = new CoordinateReferenceSystem(wkid)
                };
            }
            else
            {
                myLayer = new TiledDynamicRESTLayer()
                {
                    TileSize = tileSize,
                    Url = url
                };
            }

            if (!string.IsNullOrEmpty(layersID))
            {
                myLayer.LayersID = layersID;
            }

            // Set before the layer is added, so layer_Initialized can compare it with the map's
            // scale.
            layerScale = e.Result.Scale;
            MyMap.ViewBoundsChanged += new EventHandler<ViewBoundsEventArgs>(MyMap_ViewBoundsChanged);
            // The tiled layer sits at index 0 and the features layer at index 1. delete_Click
            // relies on this order to keep both.
            MyMap.Layers.Add(myLayer);
            MyMap.MouseMove += new MouseEventHandler(MyMap_MouseMove);
            featuresLayer = new FeaturesLayer();
            MyMap.Layers.Add(featuresLayer);
            // Only the status reply's layers set the first view, so a drawing's layer leaves the user's view alone.
            MyMap.Layers.CollectionChanged -= new NotifyCollectionChangedEventHandler(Layers_CollectionChanged);
        }

        void MyMap_ViewBoundsChanged(object sender, ViewBoundsEventArgs e)
        {
            // The scale label shows the inverse of the map scale, e.g. 0.0001 displays as
            // 1/10000.0.
            scaleShow.Text = "比例尺：1/" + (1.0 / MyMap.Scale).ToString("0.0");
            // Only on the first view (old bounds empty) is the requested scale and center applied
            // again.
            if (e.OldViewBounds.IsEmpty && scale > 0 && !centerP.IsEmpty)
            {
                MyMap.ZoomToScale(scale, centerP);
            }
        }

        void MyMap_MouseMove(object sender, MouseEventArgs e)
        {
            center.Text = "坐标：" + MyMap.ScreenToMap(e.GetPosition(MyMap)).ToString();
        }

        private void overview_Click(object sender, RoutedEventArgs e)
        {
            // Sets the view to the map's full bounds.
            MyMap.ViewBounds = MyMap.Bounds;
        }

        private void zoomin_Click(object sender, RoutedEventArgs e)
        {
            MyMap.Action = new ZoomIn(MyMap);
        }

        private void zoomout_Click(object sender, RoutedEventArgs e)
        {
            MyMap.Action = new ZoomOut(MyMap);
        }

        private void pan_Click(object sender, RoutedEventArgs e)
        {
            MyMap.Action = new Pan(MyMap);
        }

        private void distance_Click(object sender, RoutedEventArgs e)
        {
            // Each click creates a new draw action and subscribes draw_DrawCompleted to it.
            DrawLine draw = new DrawLine(MyMap);
            MyMap.Action = draw;
            draw.DrawCompleted += new EventHandler<DrawEventArgs>(draw_DrawCompleted);
        }

        private void draw_DrawCompleted(object sender, DrawEventArgs e)
        {
            // A canceled or empty drawing adds nothing.
            if (e.Geometry == null || e.Canceled)
            { }
            else
            {
                // Each drawing gets its own layer, and the el field then points to the newest one.
                el = new ElementsLayer();
                MyMap.Layers.Add(el);
                el.AddChild(e.Element);
                // Must run after el is set, because the close button stores el as its Tag.
                CreateResource();
                if (e.Geometry is GeoLine)
                {
                    // A line's label goes at the last point of its first part.
                    lastPosition = (e.Geometry as GeoLine).Parts[0].Last();
                }
                else if (e.Geometry is GeoRegion)
                {
                    GeoRegion geo = e.Geometry as GeoRegion;
                    int count = geo.Parts[0].Count;
                    // A region's label goes at the second-to-last point of its first part, e.g.
                    // index 3 of a 5-point part. The part needs at least two points.
                    lastPosition = geo.Parts[0][count-2];
                }
                el.AddChild(close, lastPosition);
                Measure(e.Geometry);
            }
        }

        private void CreateResource()
        {
            // A new button and label are built for each drawing, replacing the previous ones in
            // the fields.
            close = new Button() { Style = Resources["btnStyle"] as Style };
            close.SetValue(TagProperty, el);
            close.Click += new RoutedEventHandler(close_Click);

            TextBlock tb = new TextBlock();
            container = new Border()
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 0, 0, 0),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 233, 103, 103)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Colors.White)
            };
            container.Child = tb;
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // Reads the layer from the button's Tag, so each button removes its own drawing even
            // after el points to a newer one.
            ElementsLayer el = (ElementsLayer)btn.GetValue(TagProperty);
            MyMap.Layers.Remove(el);
        }

        private void Measure(Geometry geo)
        {
            // Measures through the map's own service URL. The result handlers read el, container
            // and lastPosition, which hold whatever the most recent drawing set.
            MeasureParameters parameter = new MeasureParameters { Geometry = geo };
            MeasureService measureService = new MeasureService(url);
            measureService.ProcessAsync(parameter);
            measureService.ProcessCompleted += new EventHandler<MeasureEventArgs>(measureService_ProcessCompleted);
            measureService.Failed += new EventHandler<ServiceFailedEventArgs>(measureService_Failed);
        }

        void measureService_Failed(object sender, ServiceFailedEventArgs e)
        {
            (container.Child as TextBlock).Text = "量算失败";
            el.AddChild(container, lastPosition);
        }

        private void measureService_ProcessCompleted(object sender, MeasureEventArgs e)
        {
            // A Distance of -1 marks an area result and an Area of -1 marks a length result. Any
            // other pair is shown as a failure. For example, an area of 1234.567 in meters shows
            // as 1234.57 followed by the square-meter unit.
            if (e.Result.Distance == -1)
            {
                (container.Child as TextBlock).Text = "总面积：" + e.Result.Area.ToString("0.00") + " 平方" + FindUnitCN(e.Result.Unit);
            }
            else if (e.Result.Area == -1)
            {
                (container.Child as TextBlock).Text = "总长：" + e.Result.Distance.ToString("0.00") + " " + FindUnitCN(e.Result.Unit);
            }
            else
            {
                (container.Child as TextBlock).Text = "量算失败";
            }
            el.AddChild(container, lastPosition);
        }

        /// <summary>
        /// Gives the Chinese unit name for the label. Mixed, Unknown and any unlisted unit give an
        /// empty string, so the label ends after the number.
        /// </summary>
        private string FindUnitCN(Unit unit)
        {
            string unitCN;
            switch (unit)
            {
                case Unit.Meter:
                    unitCN = "米";
                    break;
                case Unit.CentiMeter:
                    unitCN = "厘米";
                    break;
                case Unit.DeciMeter:
                    unitCN = "分米";
                    break;
                case Unit.Foot:
                    unitCN = "英尺";
                    break;
                case Unit.Inch:
                    unitCN = "英寸";
                    break;
                case Unit.KiloMeter:
                    unitCN = "公里";
                    break;
                case Unit.Mile:
                    unitCN = "英里";
                    break;
                case Unit.MilliMeter:
                    unitCN = "毫米";
                    break;
                case Unit.Yard:
                    unitCN = "码";
                    break;
                case Unit.Mixed:
                    unitCN = "";
                    break;
                case Unit.Unknown:
                    unitCN = "";
                    break;
                case Unit.Degree:
                    unitCN = "度";
                    break;
                case Unit.Minute:
                    unitCN = "分";
                    break;
                case Unit.Second:
                    unitCN = "秒";
                    break;
                case Unit.Radian:
                    unitCN = "弧度";
                    break;
                default:
                    unitCN = "";
                    break;
            }
            return unitCN;
        }

        private void area_Click(object sender, RoutedEventArgs e)
        {
            DrawPolygon draw = new DrawPolygon(MyMap);
            MyMap.Action = draw;
            draw.DrawCompleted += new EventHandler<DrawEventArgs>(draw_DrawCompleted);
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            // Walks down from the top so removals don't shift the indexes still to visit. It stops
            // above index 1, keeping the tiled layer and the features layer and removing every
            // drawing layer.
            for (int i = MyMap.Layers.Count - 1; i > 1; i--)
            {
                MyMap.Layers.RemoveAt(i);
            }
        }
    }
}
