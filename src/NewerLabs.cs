/*
 * Defines a catalogue of interactive image-processing lessons and two Avalonia controls that
 * display their results. Each catalogue entry pairs a lesson id with a title, a compute delegate
 * and a list of control specs built by small factory helpers. Create picks an entry from an
 * article's "lab" field and Defaults seeds a parameter set from that entry's initial values.
 * NewerRasterView copies a raster into a bitmap once, scales it up with optional grid, selection
 * and contributor overlays, and reports clicked pixels. NewerChart draws line or scatter series on
 * one shared vertical range, choosing colours, dashes and legend prefixes by matching text in
 * series titles.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace Atlas.Windows;
/// <summary>
/// Static registry of lesson specs, plus the entry points that turn an article into a lesson view
/// and build starting parameters.
/// </summary>
public static class NewerLabs
{
    /// <summary>
    /// Each key is repeated as the spec's first argument, and Create looks entries up by that key.
    /// Controls are built with S (double slider), I (integer slider), C (choice index) and T
    /// (toggle); a trailing true is passed through as the advanced flag.
    /// </summary>
    public static readonly Dictionary<string, NewerLabSpec> Specs = new()
    {
        ["fourier-pair"] = new("fourier-pair", "A picture as waves: change a pair, reconstruct the image", FourierPairEngine.Compute, S("gain","Selected wave amplitude multiplier",0,2,1),S("phase","Selected wave phase change · radians",-Math.PI,Math.PI,0),I("kx","Horizontal frequency index",1,7,3,true),I("ky","Vertical frequency index",0,7,1,true)),
        ["channel-offset-gain"] = new("channel-offset-gain","Translate channels, then inspect brightness and borders",ChannelMatchEngine.Compute,C("selected","Channel to adjust",new[]{"Red","Blue"}),S("redX","Horizontal translation (samples)",-3,3,0),S("redY","Vertical translation (samples)",-3,3,0),S("redGain","Total linear multiplier",0,2,1),S("blueX","Horizontal translation (samples)",-3,3,0),S("blueY","Vertical translation (samples)",-3,3,0),S("blueGain","Total linear multiplier",0,2,1),T("redEnabled","Correct red",true,true),T("blueEnabled","Correct blue",true,true),I("passes","Split total correction into passes",1,3,1,true)),
        ["debayer-cfa"] = new("debayer-cfa","One measured colour, three reconstructed components",DebayerEngine.Compute,C("decodingPattern","Interpret CFA as",new[]{"RGGB","BGGR","GRBG","GBRG"}),C("method","Teaching reconstruction",new[]{"Bilinear","Nearest measured colour"}),C("display","Show",new[]{"Original scene","CFA samples","Reconstructed","Difference ×4"},2),C("zoom","Pixel-grid zoom",new[]{"1×","2×","4×"},2),T("showFilters","Show sensor filters",true),I("selectedX","Pixel X",0,47,24),I("selectedY","Pixel Y",0,35,18),C("inspectedChannel","Inspect component",new[]{"R","G","B"},1),C("sensorPattern","Synthetic sensor pattern",new[]{"RGGB","BGGR","GRBG","GBRG"},0,true),C("scene","Synthetic scene",new[]{"Stars, cloud and fine stripes","Smooth colour ramps","One-pixel colour stripes"},0,true)),
        ["cosmetic-defects"] = new("cosmetic-defects","Repair a defect, preserve a star",CosmeticEngine.Compute,S("sensitivity","Detection sensitivity",0,1,0.45),T("repairHot","Detect hot pixels",true),T("repairCold","Detect cold pixels",true),S("amount","Replacement amount",0,1,1,true),T("cfaScene","Synthetic RGGB sensor samples",false,true),T("matchCFASite","Use matching CFA sites",true,true),C("display","Inspect result",new[]{"Corrected","Original","Difference","Detection mask"}),T("showMask","Show detection mask beside the images",true)),
        ["lrgb-luminance"] = new("lrgb-luminance","Combine brightness structure with colour",LRGBEngine.Compute,S("luminanceContribution","L contribution",0,1,0.75),S("colourContribution","Colour contribution",0,1,1),S("luminanceGain","Synthetic L brightness scale",0,2,1,true),S("horizontalOffset","L sampling offset (lesson pixels)",-8,8,0,true),C("display","Show",new[]{"All three","L source","RGB source","Combined","Difference"})),
        ["masked-progression"] = new("masked-progression","Follow a protected stretch through its iterations",MaskedEngine.Compute,S("target","Target reference brightness",0.018,0.45,0.22),I("iterations","Conceptual iterations",1,32,12),S("stageFraction","Selected stage position",0,1,1),S("protection","Teaching protection strength",0,1,1,true),S("probe","Trace input sample",0,1,0.5,true)),
        ["mas-spatial-scales"] = new("mas-spatial-scales","Separate spatial scales before recovering contrast",MASEngine.Compute,S("structureScale","Structure scale · Gaussian σ (lesson pixels)",1,8,3),S("recovery","Contrast recovery",0,4,1.2),S("backgroundEmphasis","Background emphasis",0,2,0.6),S("highlightProtection","Highlight protection",0,1,0.8,true),C("scene","Synthetic scene",new[]{"Nebula, stars and texture","Bright step edge","Fine texture field"},0,true),C("display","Show",new[]{"Original / result / difference","Original","Processed","Difference"})),
        ["mmt-median-scales"] = new("mmt-median-scales","One layer contains noise and real detail",MMTEngine.Compute,C("selected","Selected layer",new[]{"Layer 1 · fine","Layer 2 · middle","Layer 3 · coarser","Residual · background"}),S("gain0","Selected layer contribution",0,2,1),S("gain1","Selected layer contribution",0,2,1),S("gain2","Selected layer contribution",0,2,1),S("gain3","Selected layer contribution",0,2,1),C("display","Inspect reconstruction",new[]{"Reconstruction","Difference","Known clean reference"}),S("noise","Synthetic noise amount",0,1,.5,true),S("signedContrast","Signed layer display contrast",1,8,4,true)),
        ["local-spatial-fit"] = new("local-spatial-fit","Fit paired samples, then inspect the whole field",LocalFitEngine.Compute,S("signalGain","Exposure signal gain",.75,1.25,1.15),S("offset","Exposure background offset",0,.08,.035),S("gradient","Exposure gradient strength",-.06,.06,.045),C("correction","Compare correction",new[]{"Uncorrected","Global gain + offset","Spatial fit"},2),T("difference","Show absolute difference from reference ×4",false),S("referenceDefect","Reference contamination",0,1,0,true),C("support","Sample support",new[]{"4 × 4 samples","6 × 5 samples","10 × 8 samples"},1,true),C("basis","Spatial offset basis",new[]{"Plane offset","Quadratic offset"},0,true),T("robust","Reject large fit residuals",false,true)),
        ["comet-reference-frames"] = new("comet-reference-frames","Choose what remains stationary",CometEngine.Compute,I("selectedFrame","Selected exposure",0,5,0),C("alignment","Alignment reference",new[]{"Align on stars","Align on comet nucleus"}),T("showStack","Show resulting stack",true),S("speed","Comet motion · horizontal pixels per minute",0,6,4),C("reference","Reference exposure",new[]{"1 · 0 s","2 · 45 s","3 · 105 s","4 · 165 s","5 · 240 s","6 · 330 s"},2,true),S("endpointError","Final endpoint position error · x pixels",-3,3,0,true),C("interpolation","Resampling interpolation",new[]{"Bilinear","Nearest neighbour"},0,true)),
        ["restoration-psf"] = new("restoration-psf","Restoration must explain the blur",BlurEngine.Compute,S("blurSigma","Synthetic blur width · Gaussian σ pixels",.5,2.5,1.4),I("iterations","Classical restoration iterations",0,24,8),C("display","Inspect result",new[]{"Classical RL restoration","Simple unsharp contrast","Restoration change ×4"}),S("noise","Synthetic perturbation amount",0,1,.25,true),S("psfRatio","Assumed / true PSF width",.5,1.8,1,true)),
        ["noise-detail-tradeoff"] = new("noise-detail-tradeoff","Smooth the noise, inspect the lost detail",NoiseEngine.Compute,S("noise","Added noise amount",0,.12,.05),S("strength","Smoothing strength",0,1,.65),C("footprint","Classical filter footprint",new[]{"3 × 3 binomial","5 × 5 binomial","9 × 9 binomial"},1,true)),
        ["star-layer-separation"] = new("star-layer-separation","Separate estimates, then test what recombines",StarLayerEngine.Compute,S("threshold","Peak excess threshold",.005,.22,.055),S("reach","Extraction-mask reach",1,7,3),T("feather","Feather extraction weight",true),I("backgroundRadius","Background ring radius",2,9,5,true),C("scene","Synthetic scene",new[]{"Nebula and stars","Nebula without stars","Stars on a flat sky"},0,true),S("starGain","Recombined star-layer gain",0,1.8,1,true),S("diffuseGain","Recombined diffuse-layer gain",0,1.8,1,true),C("diagnostic","Diagnostic",new[]{"Extraction weight","Signed star estimate","Star-estimate error ×4","Starless error ×4","Recombined change ×4"},0,true)),
        ["protected-denoise-blend"] = new("protected-denoise-blend","Choose where a denoised estimate is allowed to act",MLDenoiseEngine.Compute,S("amount","Applied amount",0,1,.8),S("protection","Local protection strength",0,1,.9),C("region","Protected region",new[]{"Faint filament","Star neighbourhoods","Entire field","No protected region"},0),T("showDifference","Inspect absolute change ×4",false),S("noise","Synthetic fluctuation amplitude",0,.08,.04,true),S("sigma","Baseline Gaussian width · pixels",.5,2.5,1.5,true))
    };
    /// <summary>
    /// Continuous control: the range and initial value are passed through unchanged.
    /// </summary>
    private static LabControlSpec S(string key,string label,double min,double max,double value,bool advanced=false)=>new(key,label,min,max,value,advanced);
    /// <summary>
    /// Integer control: same as S, but with the extra arguments null, false, true after the
    /// advanced flag.
    /// </summary>
    private static LabControlSpec I(string key,string label,int min,int max,int value,bool advanced=false)=>new(key,label,min,max,value,advanced,null,false,true);
    /// <summary>
    /// Choice control: the value is an index into choices, so the range runs from 0 to
    /// choices.Length-1. For example, four patterns give 0..3 with a default of 0.
    /// </summary>
    private static LabControlSpec C(string key,string label,string[] choices,int value=0,bool advanced=false)=>new(key,label,0,choices.Length-1,value,advanced,choices);
    /// <summary>
    /// Toggle control: stored on a 0..1 range with the initial value 1 for true and 0 for false. It
    /// passes true in the position after the null choices.
    /// </summary>
    private static LabControlSpec T(string key,string label,bool value,bool advanced=false)=>new(key,label,0,1,value?1:0,advanced,null,true);
    /// <summary>
    /// If the article has no "lab" entry, the lookup uses an empty key, which matches no spec, so
    /// the method returns null and no view is built.
    /// </summary>
    public static Control? Create(JsonObject article,string level)=>Specs.TryGetValue(article["lab"]?.ToString()??"",out NewerLabSpec? spec)?new NewerLabView(spec,level):null;
    /// <summary>
    /// Every control key gets its Initial value. "reveal" and "guidedStep" are written last, so
    /// they would replace any control that used the same key.
    /// </summary>
    public static LabParameters Defaults(NewerLabSpec spec){var p=new LabParameters();foreach(var control in spec.Controls)p[control.Key]=control.Initial;p["reveal"]=.5;p["guidedStep"]=0;return p;}
}

/// <summary>
/// Displays a lesson raster as enlarged, unsmoothed pixels and turns a pointer press into raster
/// coordinates.
/// </summary>
public sealed class NewerRasterView:Control
{
    /// <summary>
    /// The bitmap is filled only in the constructor, so it shows the raster's pixels as they were
    /// when this view was created.
    /// </summary>
    private readonly NewerRaster raster;private readonly WriteableBitmap bitmap;
    /// <summary>
    /// These are plain fields that Render reads each time it runs. Contributors defaults to empty,
    /// so by default no dots are drawn.
    /// </summary>
    public Action<int,int>? SelectPixel;public (int X,int Y)? Selected;public Func<int,int,string>? FilterLetter;public bool PixelGrid;public (int X,int Y)[] Contributors=[];
    /// <summary>
    /// Height keeps the raster's aspect ratio. For example, a 48×36 raster at the default width of
    /// 220 gets a height of 165.
    /// </summary>
    public NewerRasterView(NewerRaster raster,double width=220){this.raster=raster;Width=width;Height=width*raster.Height/raster.Width;bitmap=new(new PixelSize(raster.Width,raster.Height),new Vector(96,96),PixelFormat.Bgra8888,AlphaFormat.Opaque);
        // The bitmap is Bgra8888, so each pixel is written as B, G, R and then an opaque 255
        // alpha. Rows are copied one at a time at y*RowBytes because the framebuffer stride can be
        // wider than Width*4.
        using(ILockedFramebuffer fb=bitmap.Lock()){byte[] row=new byte[raster.Width*4];for(int y=0;y<raster.Height;y++){for(int x=0;x<raster.Width;x++){NewerRGB c=raster.Pixels[y*raster.Width+x];int i=x*4;row[i]=B(c.B);row[i+1]=B(c.G);row[i+2]=B(c.R);row[i+3]=255;}Marshal.Copy(row,0,IntPtr.Add(fb.Address,y*fb.RowBytes),row.Length);}}
        // Turning interpolation off keeps each sample a hard-edged block when it is scaled up.
        RenderOptions.SetBitmapInterpolationMode(this,BitmapInterpolationMode.None);AutomationProperties.SetName(this,raster.Title+", synthetic lesson image");
        // Pointer position is mapped to a pixel index by its fraction of the bounds. On a 220-wide
        // view of 48 pixels, x=110 gives (int)(0.5*48)=24. A press on the far edge gives 48, which
        // the clamp turns into 47.
        PointerPressed+=(_,e)=>{var p=e.GetPosition(this);SelectPixel?.Invoke(Math.Clamp((int)(p.X/Bounds.Width*raster.Width),0,raster.Width-1),Math.Clamp((int)(p.Y/Bounds.Height*raster.Height),0,raster.Height-1));};
        // Converts a channel value to a byte by rounding 255 times NM.Unit(x).
        static byte B(double x)=>(byte)Math.Round(255*NM.Unit(x));
    }
    /// <summary>
    /// Draws the scaled image first and then the overlays on top, in this order: grid, filter
    /// letters, selected cell, contributor dots.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // The source rectangle is in bitmap pixels and the destination is the whole control, so
        // the image is stretched to fill the bounds.
        context.DrawImage(bitmap,new Rect(0,0,raster.Width,raster.Height),new Rect(Bounds.Size));
        // cw and ch are the on-screen size of one raster pixel. All overlay positions are
        // multiples of these values.
        double cw=Bounds.Width/raster.Width,ch=Bounds.Height/raster.Height;
        // The grid outlines every cell with a thin gray pen whenever PixelGrid is set.
        if(PixelGrid)for(int y=0;y<raster.Height;y++)for(int x=0;x<raster.Width;x++){Rect cell=new(x*cw,y*ch,cw,ch);context.DrawRectangle(null,new Pen(Brushes.Gray,.5),cell);
            // Letters are drawn only when cells are at least 20 units wide. The backing box is
            // capped at 17×16 and the font at 13, so at cw=20 the font size is 7.
            if(FilterLetter!=null&&cw>=20){context.FillRectangle(new SolidColorBrush(Color.FromArgb(180,0,0,0)),new Rect(x*cw+1,y*ch+1,Math.Min(17,cw-2),Math.Min(16,ch-2)));context.DrawText(new FormattedText(FilterLetter(x,y),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Arial"),Math.Min(13,cw*.35),Brushes.White),new Point(x*cw+2,y*ch+1));}}
        // The selected cell gets a 2-unit yellow outline drawn over the grid.
        if(Selected is {} s)context.DrawRectangle(null,new Pen(Brushes.Yellow,2),new Rect(s.X*cw,s.Y*ch,cw,ch));
        // Each contributor is marked by a small dot at the centre of its cell, at (x+0.5)*cw and
        // (y+0.5)*ch.
        foreach(var c in Contributors)context.DrawEllipse(Brushes.White,new Pen(Brushes.Black,1),new Point((c.X+.5)*cw,(c.Y+.5)*ch),2.5,2.5);
    }
}

/// <summary>
/// Simple chart that plots several series against one vertical range fixed when the chart is
/// constructed.
/// </summary>
public sealed class NewerChart:Control
{
    /// <summary>
    /// Fallback palette, cycled by series index when no title rule matches.
    /// </summary>
    private static readonly IBrush[] colours={Brushes.DodgerBlue,Brushes.DarkOrange,Brushes.MediumPurple,Brushes.SeaGreen};
    private readonly Series[] series;public double Minimum{get;}public double Maximum{get;}
    /// <summary>
    /// The chart has a fixed size of 480×140 and is left-aligned.
    /// </summary>
    public NewerChart(Series[] series){this.series=series;Width=480;Height=140;HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left;
        // The first explicit Minimum or Maximum from any series wins. Otherwise the range is taken
        // from finite values, with Minimum at most 0 and Maximum at least 1e-10. All-zero data
        // therefore gives the range 0..1e-10 and Y never divides by zero. With no values at all,
        // the range is 0..1.
        double[] values=series.SelectMany(s=>s.Values).Where(double.IsFinite).ToArray();Minimum=series.Select(s=>s.Minimum).FirstOrDefault(x=>x.HasValue)??Math.Min(0,values.DefaultIfEmpty(0).Min());Maximum=series.Select(s=>s.Maximum).FirstOrDefault(x=>x.HasValue)??Math.Max(1e-10,values.DefaultIfEmpty(1).Max());}
    /// <summary>
    /// Legend prefixes follow the same title checks, in the same order, as Colour and the dash
    /// rules, so the text matches the drawn style. Unmatched titles cycle through the four default
    /// names.
    /// </summary>
    public string Legend(int i){string t=series[i].Title;if(t.Contains("profile through star row"))return new[]{"Red short dash: ","Green long dash: ","Blue: "}[i];if(t.Contains("luminance")||t.Contains("centre-row profile"))return new[]{"Grey: ","Dashed blue: ","Orange: "}[i];if(t.Contains("row 36"))return new[]{"Short-dashed grey: ","Long-dashed orange: ","Blue: "}[i];if(t.Contains("histogram"))return new[]{"Grey: ","Blue: "}[i];return new[]{"Blue: ","Orange: ","Purple: ","Green: "}[i%4];}
    /// <summary>
    /// The colour is picked from the series' own title, checked in a fixed order: star-row profile,
    /// luminance or centre-row profile, row 36, histogram, then the palette.
    /// </summary>
    private IBrush Colour(int i)=>series[i].Title.Contains("profile through star row")?new[]{Brushes.Red,Brushes.Green,Brushes.Blue}[i]:series[i].Title.Contains("luminance")||series[i].Title.Contains("centre-row profile")?new IBrush[]{Brushes.Gray,Brushes.DodgerBlue,Brushes.DarkOrange}[i]:series[i].Title.Contains("row 36")?new IBrush[]{Brushes.Gray,Brushes.DarkOrange,Brushes.DodgerBlue}[i]:series[i].Title.Contains("histogram")?new IBrush[]{Brushes.Gray,Brushes.DodgerBlue}[i]:colours[i%4];
    public override void Render(DrawingContext c)
    {
        // Draws the frame first, then any reference lines, then the series data on top.
        c.DrawRectangle(null,new Pen(Brushes.Gray,.5),new Rect(Bounds.Size));
        // A zero baseline is drawn only when the range crosses zero.
        if(Minimum<0&&Maximum>0)c.DrawLine(new Pen(Brushes.Gray,.5),new Point(0,Y(0)),new Point(Bounds.Width,Y(0)));
        // For transfer curves, this draws a diagonal from value 0 on the left to value 1 on the
        // right. Because x runs over 0..1 across the width, this is the identity line.
        if(series.Any(s=>s.Title.Contains("transfer")))c.DrawLine(new Pen(Brushes.Gray,1),new Point(0,Y(0)),new Point(Bounds.Width,Y(1)));
        for(int si=0;si<series.Length;si++){var s=series[si];var values=s.Values;
            // Scatter points whose Kept entry is false are drawn red. A null Kept array leaves all
            // points in the series colour. Non-finite values are skipped, and continue means no
            // lines are drawn for scatter series.
            if(s.Scatter){for(int j=0;j<values.Length;j++)if(double.IsFinite(values[j]))c.DrawEllipse(s.Kept?[j]==false?Brushes.Red:Colour(si),null,P(s,j),3,3);continue;}
            // A segment is skipped when either end is non-finite, which leaves a gap. Only the
            // first two series of star-row and row-36 charts get short or long dashes. The two
            // exact titles get the standard dash, and all other series are solid.
            for(int j=1;j<values.Length;j++){if(!double.IsFinite(values[j])||!double.IsFinite(values[j-1]))continue;c.DrawLine(new Pen(Colour(si),1.5,s.Title.Contains("profile through star row")&&si<2?new DashStyle(si==0?new double[]{2,3}:new double[]{8,4},0):s.Title.Contains("row 36")&&si<2?new DashStyle(si==0?new double[]{2,3}:new double[]{7,3},0):s.Title=="Requested luminance"||s.Title=="Baseline stretch centre-row profile"?DashStyle.Dash:null),P(s,j-1),P(s,j));}
        }
        // Maps Minimum to the bottom and Maximum to the top. With a range of 0..1 and a height of
        // 140, the value 0.25 lands at 105.
        double Y(double v)=>Bounds.Height*(1-(v-Minimum)/(Maximum-Minimum));
        // Horizontal position comes from s.X as a fraction of the width. Without X, indices are
        // spread evenly, so with five values j=2 lands at half the width.
        Point P(Series s,int j)=>new(Bounds.Width*(s.X?[j]??j/(double)(s.Values.Length-1)),Y(s.Values[j]));
    }
}
