/*
 * Each test builds a Plugin whose init parameters point at the server that the static field starts
 * once. It feeds the plug-in input lines and checks the last screen, or what the page wrote to
 * standard output or standard error. One test starts and stops a server of its own.
 */
using Microsoft.AspNetCore.Builder;
using Xunit;

// Each job as a user runs it: the host against the iServer replacement on a free loopback port.
public class Jobs
{
    /// <summary>
    /// Maps goes in front, so the leading map name ends the url value. Empty values such as
    /// epsgCode= arrive as empty strings.
    /// </summary>
    const string World = "World,layersID=1 2,scale=0.0001,center=50000 37500,epsgCode=,tileSize=", China = "China,layersID=,scale=0,center=100 30,epsgCode=,tileSize=";
    /// <summary>
    /// Points come on down and dbl: 300 pixels right, then 400 down.
    /// </summary>
    static readonly string[] Line = { "click distance", "down 100 100", "down 400 100", "dbl 400 500" };
    static readonly string[] Area = { "click area", "down 100 100", "down 500 100", "down 500 400", "down 100 400", "dbl 100 250" };
    static readonly string Maps = Start(Server.Create("--urls", "http://127.0.0.1:0"));

    static string Start(WebApplication server)
    {
        server.StartAsync().Wait();
        return "url=" + server.Urls.First() + "/iserver/services/map-world/rest/maps/";
    }

    static string Run(string initParams, params string[] input) => Run(new Plugin(Maps + initParams), input);

    /// <summary>
    /// Input("") prints the first screen; only the last screen is returned.
    /// </summary>
    static string Run(Plugin plugin, IEnumerable<string> input) => input.Aggregate(plugin.Input(""), (screen, line) => plugin.Input(line));

    [Fact]
    public void StartsFromInitParams()
    {
        StringWriter page = new StringWriter();
        Console.SetOut(page);
        string screen = Run(World);
        Assert.Contains("page: mapLoaded(), MapControl is SuperMap.Web.Mapping.Map", page.ToString());
        Assert.Contains("[1] overview 全幅\n[2] zoomin 放大\n[3] zoomout 缩小\n[4] pan 平移\n[5] distance 量算距离\n[6] area 量算面积\n[7] delete 清除\nscaleShow 比例尺：1/10000.0\ncenter \nMapScaleBar of MyMap", screen);
        Assert.Contains("layersID [1,2] tileSize 512 CRS none", screen);
    }

    [Fact]
    public void ReportsUnhandledErrorToPage()
    {
        StringWriter page = new StringWriter();
        Console.SetError(page);
        // x"y is no number, so startup throws. Only HtmlWindow.Eval writes to standard error.
        Run(new Plugin("url=,layersID=,scale=x\"y,center=,epsgCode=,tileSize="), new[] { "click overview" });
        Assert.Matches("^throw new Error\\(\"Unhandled Error in Silverlight Application The input string 'x'y' .*\\\\n   at code.App.Application_Startup.*\"\\);\n$", page.ToString());
    }

    [Fact]
    public void LoadsLayersFromStatus() => Assert.Contains("/World layersID [1,2] tileSize 256 CRS EPSG:3857\nlayer 1 FeaturesLayer\n", Run(World.Replace("=,tileSize=", "=3857,tileSize=256")));

    // A configured scale wins, else the larger of the server's and the map's; centred on the configured point.
    [Theory]
    [InlineData(World, "比例尺：1/10000.0", "坐标：50000,37500")]
    [InlineData("World,layersID=,scale=,center=50000 37500,epsgCode=,tileSize=", "比例尺：1/50000.0", "坐标：50000,37500")]
    [InlineData(China, "比例尺：1/10000000.0", "坐标：100,30")]
    public void ShowsScaleAndCoordinates(string initParams, string scale, string coordinates)
    {
        // The pointer is at the centre of the 800 by 600 map.
        string screen = Run(initParams, "move 400 300");
        Assert.Contains(scale, screen);
        Assert.Contains(coordinates, screen);
    }

    // Then a measure, whose layer must leave the view alone.
    [Fact]
    public void ShowsFullExtent() => Assert.Contains("比例尺：1/472440.9", Run(World, Line.Prepend("click overview").ToArray()));

    // To the next of the server's scales where they are enabled, else by a factor of 2.
    [Theory]
    [InlineData(World, "zoomin", "比例尺：1/5000.0")]
    [InlineData(World, "zoomout", "比例尺：1/50000.0")]
    [InlineData(China, "zoomin", "比例尺：1/5000000.0")]
    public void Zooms(string initParams, string button, string scale) => Assert.Contains(scale, Run(initParams, "click " + button, "down 0 0", "up 0 0"));

    /// <summary>
    /// At 1/10000 a pixel is 2.6458 metres, so the 100-pixel drag moves the centre 264.5833 metres
    /// west: 49735.4167.
    /// </summary>
    [Fact]
    public void Pans() => Assert.Contains("坐标：49735.4167,37500", Run(World, "click pan", "down 400 300", "move 500 300", "up 500 300", "move 400 300"));

    /// <summary>
    /// 700 pixels × 2.6458 = 1852.08 metres. The label and the close button sit at the last point,
    /// pixel 400,500.
    /// </summary>
    [Fact]
    public void MeasuresDistance() => Assert.Contains("layer 2 ElementsLayer\n   GeoLine of 3 points\n   at 50000,36970.8333: [8]  ×\n   at 50000,36970.8333:  总长：1852.08 米", Run(World, Line));

    /// <summary>
    /// 400 × 300 pixels × 2.6458² = 840052.08 square metres; the fifth point lies on the left edge.
    /// </summary>
    [Fact]
    public void MeasuresArea() => Assert.Contains("at 49206.25,37632.2917:  总面积：840052.08 平方米", Run(World, Area));

    /// <summary>
    /// Only the unit word changes, following the coordUnit the server gives for China.
    /// </summary>
    [Fact]
    public void LabelsUnitOfTheMap() => Assert.Contains("总长：1852.08 公里", Run(World.Replace("World", "China"), Line));

    [Fact]
    public async Task LabelsFailedMeasure()
    {
        WebApplication server = Server.Create("--urls", "http://127.0.0.1:0");
        Plugin plugin = new Plugin(Start(server) + World);
        await server.StopAsync();
        // The server is stopped after startup, so only the measure request fails.
        Assert.Contains("量算失败", Run(plugin, Line));
    }

    /// <summary>
    /// The line gets one point and the polygon two, both too few.
    /// </summary>
    [Fact]
    public void AddsNothingForTooFewPoints() => Assert.DoesNotContain("layer 2", Run(World, "click distance", "dbl 100 100", "click area", "down 1 1", "dbl 9 9"));

    [Fact]
    public void ClosesOneMeasure()
    {
        // Button 8 closes the line; the polygon keeps its 5 points plus the closing one.
        string screen = Run(World, Line.Concat(Area).Append("click 8").ToArray());
        Assert.DoesNotContain("总长", screen);
        Assert.Contains("layer 2 ElementsLayer\n   GeoRegion of 6 points", screen);
    }

    [Fact]
    public void ClearsAllMeasures() => Assert.EndsWith("layer 1 FeaturesLayer\n", Run(World, Line.Concat(Area).Append("click delete").ToArray()));
}
