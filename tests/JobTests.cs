using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace isa_RAM_MapGen.Tests
{
	/// <summary>
	/// One test a job of ../shared/jobs.md: each writes small CSV files into a fresh folder, runs
	/// the built program there as a user does, and reads the PNG it writes.
	/// </summary>
	public class JobTests : IDisposable
	{
		string dir = Path.Combine(Path.GetTempPath(), "mapgen_" + Guid.NewGuid().ToString("N"));

		public JobTests() {
			Directory.CreateDirectory(dir);
		}

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		void Csv(string name, params string[] lines) {
			File.WriteAllLines(Path.Combine(dir, name), lines);
		}

		// Every whole degree of latitude and longitude
		void Globe(string name, Func<int,int,double> elevation) {
			Csv(name, (from lat in Enumerable.Range(-90,181) from lon in Enumerable.Range(-180,361)
				select lat + ";" + lon + ";" + elevation(lat,lon).ToString(CultureInfo.InvariantCulture)).ToArray());
		}

		// Starts the program in the test's folder and returns what it printed
		string Run(string args) {
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "isa_RAM_MapGen.exe");
			var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
				WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			};
			using(Process p = Process.Start(start)) {
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		string[] Pngs() {
			return Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
		}

		// Loads a PNG of the folder into memory, so the file is not held open
		Bitmap Png(string name) {
			using(var img = new Bitmap(Path.Combine(dir, name))) {
				return new Bitmap(img);
			}
		}

		static void Rgb(Bitmap bmp, int x, int y, int r, int g, int b) {
			Color c = bmp.GetPixel(x,y);
			Assert.Equal(Tuple.Create(r,g,b), Tuple.Create((int)c.R,(int)c.G,(int)c.B));
		}

		static bool Black(Bitmap bmp, int x, int y) {
			Color c = bmp.GetPixel(x,y);
			return c.R == 0 && c.G == 0 && c.B == 0;
		}

		[Fact]
		public void RenderWritesTopoMapWithLimitsScannedFromTheFile() {
			// At 400x200 latitude 90 is row 0, -90 row 199, longitude -180 column 0, 180 column 399.
			// The span -100..1378 is 1478 m, one Topo step a metre.
			Csv("Moon_elevation.csv", "90;-180;-100", "-90;180;1378", "90;180;200");
			string output = Run("");
			Assert.Equal(new[] {"Moon_Topo_ISA_400x200_-100-1378m.png"}, Pngs());
			Assert.Contains("Processed 3 measurements", output);
			Assert.Contains("Highest elevation found in data: 1378 at Lon: 180 Lat: -90", output);
			using(Bitmap bmp = Png(Pngs()[0])) {
				Assert.Equal(new Size(400,200), bmp.Size);
				Rgb(bmp,0,0,51,0,57);
				Rgb(bmp,399,199,255,255,255);
				Rgb(bmp,399,0,0,99,255);
			}
		}

		[Fact]
		public void TopoColoursValuesBetweenBandsAndBelowTheLowerLimit() {
			// 51.4 lies between the first two bands, -100 below bot0
			Csv("Moon_elevation.csv", "90;-180;1478", "90;180;51.4", "-90;180;1478", "-90;-180;-100");
			Run("top1478 bot0");
			using(Bitmap bmp = Png("Moon_Topo_ISA_400x200_0-1478m.png")) {
				Rgb(bmp,0,0,255,255,255);
				Rgb(bmp,399,0,102,0,108);
				Rgb(bmp,0,199,51,0,57);
			}
		}

		[Fact]
		public void SizeNumberGivesWidthAndHalfHeight() {
			Csv("Moon_elevation.csv", "-90;180;1000");
			Run("800");
			using(Bitmap bmp = Png("Moon_Topo_ISA_800x400_0-1000m.png")) {
				Assert.Equal(new Size(800,400), bmp.Size);
				Rgb(bmp,799,399,255,255,255);
			}
		}

		[Fact]
		public void CsvNamedOnTheCommandLineIsTheOnlyOneRendered() {
			Csv("Kerbin_elevation.csv", "0;0;100");
			Csv("Mun_elevation.csv", "0;0;200");
			Run("Mun_elevation.csv");
			Assert.Equal(new[] {"Mun_Topo_ISA_400x200_0-200m.png"}, Pngs());
		}

		[Fact]
		public void PalettesGreyNaturalAndSpecial1() {
			Csv("Moon_elevation.csv", "90;-180;-2000", "-90;180;550", "90;180;50");
			Run("grey");
			// 2550 m over 255 steps: 10 m a step
			using(Bitmap bmp = Png("Moon_greyscale_ISA_400x200_-2000-550m.png")) {
				Assert.True(Black(bmp,0,0));
				Rgb(bmp,399,199,255,255,255);
				Rgb(bmp,399,0,205,205,205);
			}
			Run("natural");
			using(Bitmap bmp = Png("Moon_natural_ISA_400x200_-2000-550m.png")) {
				Rgb(bmp,0,0,65,62,205);
				Rgb(bmp,399,199,188,138,63);
				Rgb(bmp,399,0,32,127,58);
			}
			// special1: at latitude -45 (row 149) -500 m is ocean, above 4900 m cloud
			Csv("Moon_elevation.csv", "-45;-180;-500", "-45;180;4950");
			Run("special1");
			using(Bitmap bmp = Png("Moon_special1_ISA_400x200_-500-4950m.png")) {
				Rgb(bmp,0,149,0,38,81);
				Rgb(bmp,399,149,255,255,255);
			}
		}

		[Fact]
		public void ProjectionsPlaceThePoles() {
			Csv("Moon_elevation.csv", "0;-180;1000", "90;0;1000", "-90;0;1000");
			Run("mercator");
			using(Bitmap bmp = Png("Moon_Topo_mercator_400x400_0-1000m.png")) {
				Rgb(bmp,0,200,255,255,255);
			}
			Run("azimuthalNP");
			using(Bitmap bmp = Png("Moon_Topo_azimuthalNP_400x400_0-1000m.png")) {
				Rgb(bmp,200,200,255,255,255);
				// The records at and south of the equator are not placed, so not drawn
				Assert.True(Black(bmp,0,0));
			}
			Run("azimuthalSP");
			using(Bitmap bmp = Png("Moon_Topo_azimuthalSP_400x400_0-1000m.png")) {
				Rgb(bmp,200,200,255,255,255);
			}
			Assert.Contains("Azimuthal projection supports azimuthalNP and azimuthalSP", Run("azimuthalXX"));
			// The south disc is centred half the width right of the north one
			Run("polar 800");
			using(Bitmap bmp = Png("Moon_Topo_Polars_800x400_0-1000m.png")) {
				Rgb(bmp,200,200,255,255,255);
				Rgb(bmp,600,200,255,255,255);
			}
		}

		[Fact]
		public void GridDrawsMeridiansAndRefusesUnevenSpacing() {
			// Longitude -150, the first meridian, is column 33; latitude 0 is row 100
			Globe("Moon_elevation.csv", (lat,lon) => lat+90);
			const string name = "Moon_Topo_ISA_400x200_0-180m.png";
			Run("grid");
			using(Bitmap bmp = Png(name)) {
				Assert.True(Black(bmp,33,100));
			}
			Run("gridw30");
			using(Bitmap bmp = Png(name)) {
				Rgb(bmp,33,100,255,255,255);
			}
			Assert.Contains("360 and 180 must be divisible by the number", Run("grid25"));
			using(Bitmap bmp = Png(name)) {
				Rgb(bmp,33,100,26,255,0);
			}
		}

		[Fact]
		public void ScaleAddsStripWithBarAndLabels() {
			Csv("Moon_elevation.csv", "-90;180;1000");
			Run("scale");
			using(Bitmap bmp = Png("Moon_Topo_ISA_400x200_0-1000m_scale.png")) {
				Assert.Equal(new Size(400,220), bmp.Size);
				// White frame from x 40 and y 205, the bar inside it runs from the lowest
				// Topo colour to white
				Rgb(bmp,40,205,255,255,255);
				Color low = bmp.GetPixel(43,210);
				Assert.True(low.R < 80 && low.G < 20 && low.B < 90, low.ToString());
				Color high = bmp.GetPixel(353,210);
				Assert.True(high.R > 240 && high.G > 200 && high.B > 200, high.ToString());
				// The labels are drawn left of the frame
				Assert.Contains(false, from x in Enumerable.Range(0,40) from y in Enumerable.Range(200,20) select Black(bmp,x,y));
			}
			// The strip takes the height that all options leave, whatever their order
			Run("scale 800");
			using(Bitmap bmp = Png("Moon_Topo_ISA_800x400_0-1000m_scale.png")) {
				Assert.Equal(new Size(800,440), bmp.Size);
			}
		}

		[Fact]
		public void TopAndBotFixTheLimits() {
			Csv("Moon_elevation.csv", "90;-180;300", "-90;180;-300", "90;180;0");
			string output = Run("grey top100 bot-100 top bot");
			Assert.Contains("You need to provide a number along with \"top\". Example top3000.", output);
			Assert.Contains("You need to provide a number along with \"bot\". Example bot-500.", output);
			using(Bitmap bmp = Png("Moon_greyscale_ISA_400x200_-100-100m.png")) {
				Rgb(bmp,0,0,255,255,255);
				Assert.True(Black(bmp,399,199));
				Rgb(bmp,399,0,128,128,128);
			}
		}

		[Fact]
		public void TextureUsesTheBodysLimitsFromHiloDat() {
			Csv("Kerbin_elevation.csv", "90;-180;2000", "-90;180;300");
			Assert.Contains("hilo.dat not found!!", Run("texture"));
			Csv("hilo.dat", "Kerbin;-1000;2000");
			Assert.Contains("Processed data for Kerbin.", Run("texture"));
			using(Bitmap bmp = Png("gui_Kerbin_ISA_Topo.png")) {
				Assert.Equal(new Size(400,256), bmp.Size);
				Rgb(bmp,0,0,255,255,255);
				// 1300 m above the low limit of a 3000 m span
				Rgb(bmp,399,199,0,255,72);
				Assert.True(Black(bmp,0,220));
			}
		}

		[Fact]
		public void GapawayFillsGapsFromPlottedNeighboursOnlyBeforeTheGrid() {
			Globe("Moon_elevation.csv", (lat,lon) => 500);
			// A lone point at column 400, row 200 of the 800x400 map
			Csv("Dot_elevation.csv", "0;0;500");
			Run("800 gapaway");
			using(Bitmap bmp = Png("Moon_Topo_ISA_800x400_0-500m.png")) {
				Assert.DoesNotContain(true, from x in Enumerable.Range(0,800) from y in Enumerable.Range(0,400) select Black(bmp,x,y));
			}
			using(Bitmap bmp = Png("Dot_Topo_ISA_800x400_0-500m.png")) {
				Rgb(bmp,401,201,255,255,255);
				Assert.True(Black(bmp,402,200));
			}
			// Longitude -150 is column 67, latitude 0 row 200
			Run("800 gapaway gridb30");
			using(Bitmap bmp = Png("Moon_Topo_ISA_800x400_0-500m.png")) {
				Assert.True(Black(bmp,67,200));
			}
		}

		[Fact]
		public void FastLetsTheLastRecordOfAPixelWin() {
			Csv("Moon_elevation.csv", "90;-180;-100", "90;-180;1378");
			const string name = "Moon_Topo_ISA_400x200_-100-1378m.png";
			Run("");
			using(Bitmap bmp = Png(name)) {
				Rgb(bmp,0,0,153,128,156);
			}
			Run("fast");
			using(Bitmap bmp = Png(name)) {
				Rgb(bmp,0,0,255,255,255);
			}
		}
	}
}
