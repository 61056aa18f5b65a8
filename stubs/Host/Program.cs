// Stand-in for the Silverlight plug-in and its test page: starts the app, runs its dispatcher, hands it the input, prints the screen.
using System.Text;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using SuperMap.Web.Actions;
using SuperMap.Web.Controls;
using SuperMap.Web.Mapping;

public class Plugin
{
    readonly Application app = new code.App();
    readonly List<Button> buttons = new List<Button>();
    readonly StringBuilder screen = new StringBuilder();
    Map map;

    public Plugin(string initParams)
    {
        HtmlPage.Window.SetProperty("mapLoaded", new ScriptObject(() => Console.WriteLine("page: mapLoaded(), MapControl is " + HtmlPage.Window.GetProperty("MapControl"))));
        Run(() =>
        {
            app.OnStartup(initParams.Split(',').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""));
            // The plug-in lays the page out: the map gets 800 by 600 pixels.
            Screen();
            map.Width = 800;
            map.Height = 600;
        });
    }

    public static void Main(string[] args)
    {
        Plugin plugin = new Plugin(args.Length > 0 ? args[0] : "");
        for (string line = ""; line != null; line = Console.ReadLine())
            Console.Write(plugin.Input(line));
        plugin.Run(plugin.app.OnExit);
    }

    // Answers the screen.
    public string Input(string line)
    {
        string[] w = line.Trim().Split(' ');
        Button button = w[0] == "click" && w.Length == 2 ? buttons.Where((b, i) => b.Name == w[1] || b.Content as string == w[1] || (i + 1).ToString() == w[1]).FirstOrDefault() : null;
        if (button != null)
            Run(button.OnClick);
        else if (map != null && w.Length == 3 && "move down up dbl".Split(' ').Contains(w[0]) && double.TryParse(w[1], out double x) && double.TryParse(w[2], out double y))
            Run(() => map.OnMouse(w[0], new Point(x, y)));
        else if (line != "")
            Console.WriteLine("input: click NAME|NUMBER, or move|down|up|dbl X Y");
        return Screen();
    }

    // What escapes goes to UnhandledException; then the UI thread runs the queue until it is empty.
    void Run(Action action)
    {
        // Unlike Silverlight's dispatcher, which runs queued calls later from the UI thread's
        // message loop, this drains the whole queue at once. Layer loading and REST replies
        // therefore finish before the screen is printed.
        for (Action next = action; next != null; next = Deployment.Current.Dispatcher.Next())
        {
            try
            {
                next();
            }
            catch (Exception e)
            {
                // An exception that no handler marks as handled ends this host. Silverlight would
                // instead stop the app and pass the error to the page's onError handler.
                if (!app.OnUnhandledException(e))
                    throw;
            }
        }
    }

    string Screen()
    {
        buttons.Clear();
        screen.Clear().AppendLine("----");
        Show(app.RootVisual, "");
        for (int i = 0; map != null && i < map.Layers.Count; i++)
        {
            TiledDynamicRESTLayer tiled = map.Layers[i] as TiledDynamicRESTLayer;
            screen.AppendLine("layer " + i + " " + map.Layers[i].GetType().Name + (tiled == null ? "" : " " + tiled.Url + " layersID "
                + tiled.LayersID + " tileSize " + tiled.TileSize + " CRS " + (tiled.CRS == null ? "none" : "EPSG:" + tiled.CRS.WKID)));
            (map.Layers[i] as ElementsLayer)?.Children.ForEach(c => Show(c.Key, c.Value.IsEmpty ? "   " : "   at " + c.Value + ": "));
        }
        return screen.ToString();
    }

    void Show(object o, string before)
    {
        if (o is Button)
            buttons.Add((Button)o);
        map = o as Map ?? map;
        if (o is Panel)
            ((Panel)o).Children.ForEach(c => Show(c, before));
        else if (o is UserControl || o is Border)
            Show((o as UserControl)?.Content ?? ((Border)o).Child, before);
        else if (o != null)
            screen.AppendLine(before + o switch
            {
                Button b => "[" + buttons.Count + "] " + b.Name + " " + b.Content,
                TextBlock t => t.Name + " " + t.Text,
                DrawnShape d => d.Geometry.GetType().Name + " of " + d.Geometry.Parts[0].Count + " points",
                ScaleBar s => s.Name + " of " + s.Map.Name,
                Map m => m.Name + " scale 1:" + (1 / m.Scale).ToString("0.0") + ", view " + m.ViewBounds,
                _ => o.ToString()
            });
    }
}
