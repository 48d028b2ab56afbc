// Draws a 2D sector tissue frame through VGraphTransform and writes it as a binary PPM (P6).
using System;
using System.IO;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;

// The output path comes from the first argument, or sector.ppm when none is given.
string path = args.Length > 0 ? args[0] : "sector.ppm";
const int width = 400, height = 300, beams = 128, samples = 256;
const double sectorWidth = 1.2, depth = 0.15, screenWidth = 0.2;

double[] angles = new double[beams];
for (int b = 0; b < beams; b++)
{
    // Beam angles are spread evenly across the sector. With 128 beams over 1.2 rad, beam 0 sits at
    // -0.6, beam 127 at +0.6, and the spacing is 1.2 / 127 ≈ 0.00945 rad.
    angles[b] = -sectorWidth / 2 + sectorWidth * b / (beams - 1);
}
// The sector's left and right edges in pixels: from the apex at the top centre to depth's end.
double pixelsPerUnit = (width - 1) / screenWidth;
// pixelsPerUnit is 399 / 0.2 = 1995, so apexX = 0.1 * 1995 = 199.5, the centre of the 400-pixel
// row.
double apexX = screenWidth / 2 * pixelsPerUnit;
double edgeX = depth * Math.Tan(sectorWidth / 2) * pixelsPerUnit;
// Four (x, y) pairs: apex to bottom-left, then apex to bottom-right.
double[] pixelPoints = { apexX, 0, apexX - edgeX, height - 1, apexX, 0, apexX + edgeX, height - 1 };

using var transform = new VGraphTransform(new ImagePP());
transform.SetParameter(RecordParams.DisplayMode, "Tissue", FImModesEnum.Tissue);
transform.SetParameter(RecordParams.TSGridSize, "Tissue", new IVector3D(width, height));
// An origin of -screenWidth / 2 puts physical x = 0 under the centre column, where apexX places
// the apex.
transform.SetParameter(RecordParams.TSOrigin, "Tissue", new DVector3D(-screenWidth / 2, 0));
transform.SetParameter(RecordParams.TSXDir, "Tissue", new DVector3D(1, 0));
transform.SetParameter(RecordParams.TSYDir, "Tissue", new DVector3D(0, 1));
transform.SetParameter(RecordParams.TSPhyMaxValues, "Tissue", new DVector3D(screenWidth, depth));
transform.SetParameter(RecordParams.BeamGridSize, "Tissue", new IVector3D(samples, beams));
transform.SetParameter(RecordParams.VectorIncrement, "Tissue", samples);
transform.SetParameter(RecordParams.VectorWfTilt, "Tissue", 0.0);
transform.SetParameter(RecordParams.VectorWfWidth, "Tissue", sectorWidth);
transform.SetParameter(RecordParams.VectorWfAngles, "Tissue", angles);
transform.SetParameter(RecordParams.VectorWfDepthStart, "Tissue", 0.0);
transform.SetParameter(RecordParams.VectorWfDepthEnd, "Tissue", depth);
transform.SetParameter(RecordParams.PixelPoints, "Tissue", pixelPoints);
// No frame is drawn unless Initialize accepts the settings; otherwise the program exits with code
// 1.
if (!transform.Initialize())
{
    Console.Error.WriteLine("Initialize failed");
    return 1;
}

// A tissue frame of depth bands: each beam holds the same samples, brighter every other band.
byte[] frame = new byte[beams * samples];
for (int i = 0; i < frame.Length; i++)
{
    // i % samples is the sample index within its beam, and / 32 % 2 alternates bands of 32
    // samples. Samples 0–31 are 200, 32–63 are 60, and so on: 8 bands per beam.
    frame[i] = (byte)((i % samples) / 32 % 2 == 0 ? 200 : 60);
}
// 256 * 4 bytes hold 256 uint entries, one per possible byte sample.
using var grey = new ColorTable(256 * 4);
IValueAccessor<uint> colors = grey;
for (uint g = 0; g < 256; g++)
{
    // Each grey level fills three bytes, so g = 0x80 gives 0x808080.
    colors[(int)g] = (g << 16) | (g << 8) | g;
}

using var tissue = new NativeArray(frame.Length);
// The transform reads the frame from the unmanaged copy's Start address, not from the managed
// array.
Marshal.Copy(frame, 0, tissue.Start, frame.Length);
// 4 bytes per pixel, so the stride passed next is width * 4.
using var screen = new NativeArray(width * height * 4);
transform.Transform2DFrameOnly(new TransformParam("Tissue", tissue.Start, grey), width * 4, screen,
    new IntRect { Right = width, Bottom = height }, IntPtr.Zero);

int[] pixels = new int[width * height];
Marshal.Copy(screen.Start, pixels, 0, pixels.Length);
using var file = File.Create(path);
byte[] header = System.Text.Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n");
file.Write(header);
foreach (int pixel in pixels)
{
    // PPM wants R, G, B bytes: bits 16–23, 8–15 and 0–7 of each pixel; the top byte is dropped.
    file.Write(new[] { (byte)(pixel >> 16), (byte)(pixel >> 8), (byte)pixel });
}
Console.WriteLine($"Wrote {width}x{height} sector frame to {path}");
return 0;
