/*
 * Small immutable value types: colour pixels and rasters that map into new instances, sampled
 * points, and a linear plane.
 */
namespace Atlas.Windows.LegacyA;

/// <summary>
/// Intensity is the plain channel mean, e.g. (0.3,0.6,0.9) gives 0.6.
/// </summary>
public readonly record struct RGB(double R,double G,double B){public double Intensity=>(R+G+B)/3;public RGB Map(Func<double,double> f)=>new(f(R),f(G),f(B));public static RGB Gray(double x)=>new(x,x,x);}
public sealed record Raster(int Width,int Height,RGB[] Pixels){public Raster Map(Func<RGB,RGB> f)=>new(Width,Height,Pixels.Select(f).ToArray());}
public readonly record struct Sample(int Id,double X,double Y);
public readonly record struct Plane(double Offset,double XSlope,double YSlope){public double Value(double x,double y)=>Offset+XSlope*x+YSlope*y;}
