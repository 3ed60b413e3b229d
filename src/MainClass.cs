using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;

namespace isa_RAM_MapGen
{
	/// <summary>
	/// Entry class that turns every "*elevation.csv" in the working folder, or only the CSV file
	/// named on the command line, into a PNG map. All settings live in static fields, so values
	/// set for one file carry over to the next unless they are reset in the file loop.
	/// </summary>
	class MainClass
	{
		public static double mapWidth = 0;
		public static double mapHeight = 0;
		public static double mapHeightScale = 0;
		public static int isaRed = 0;
		public static int isaGreen = 0;
		public static int isaBlue = 0;
		public static int measurements = 0;
		public static int pixX = 0;
		public static int pixY = 0;
		public static double pixXfloat = 0;
		public static double pixYfloat = 0;
		public static double elevation = 0;
		public static double lowestElevation = 0;
		public static double lowestLongitude = 0;
		public static double lowestLatitude = 0;
		public static double highestElevation = 0;
		public static double highestLongitude = 0;
		public static double highestLatitude = 0;
		public static int scaleOn = 0;
		public static int grid = 0;
		public static double gridSeparation = 0;
		public static Color gridColor;
		// Start from the bottom left corner of the map (-180,-90)
		public static double gridLon = 0;
		public static double gridLat = 0;
		public static int moduleRender = 0;
		/// <summary>
		/// Invariant-culture number format, so "1.5" in the CSV and hilo.dat parses the same on
		/// machines whose locale uses a decimal comma.
		/// </summary>
		static System.Globalization.NumberFormatInfo ni = null;
		public static int pixelLine = 0;
		public static int pixelRow = 0;
		public static double pixelsAround = 0;
		public static double pixelsAroundRed = 0;
		public static double pixelsAroundGreen = 0;
		public static double pixelsAroundBlue = 0;
		public static int gapAway = 0;
		public static int customTop = 0;
		public static int customBottom = 0;
		public static string currentPath = Directory.GetCurrentDirectory();
		public static string scaleflagfilename;
		// Several color and elevation limits are established in the CLR table things
		public static string isaCLRMode;
		public static double isaCLRmaxElevation;
		public static double isaCLRminElevation;
		public static int autoScale;
		public static double colorValue;
		//The desired map projection of the output files
		public static string projection;
		//Faster output processing mode, but may not be overlay friendly
		public static int fastMode = 0;
		static double kerbinLo = 0;
		static double kerbinHi = 0;
		static double munLo = 0;
		static double munHi = 0;
		static double minmusLo = 0;
		static double minmusHi = 0;
		// CSV file being read in to make the images
		public static string file;
		public static Bitmap bmp;
		public static Graphics gfx;
		
		/// <summary>
		/// Parses options in argument order, loads optional hilo.dat limits, then for each CSV it
		/// picks colour limits, plots every record, adds grid and scale bar, and saves a PNG.
		/// </summary>
		public static void Main(string[] args)
		{
			DateTime startTime = DateTime.Now;
			CultureInfo culture = CultureInfo.InvariantCulture;
			ni = (NumberFormatInfo)culture.NumberFormat.Clone();
			isaCLRMode = "Topo";
			isaCLRmaxElevation = 0;
			isaCLRminElevation = 0;
			autoScale = 1;
			scaleOn = 0;
			grid = 0;
			mapWidth = 400;
			mapHeight = 200;
			gridSeparation = 30;
			projection = "ISA";
			pixelLine = 0;
			pixelRow = 0;
			pixelsAround = 0;
			pixelsAroundBlue = 0;
			pixelsAroundGreen = 0;
			pixelsAroundRed = 0;
			gapAway = 0;
			customTop = 0;
			customBottom = 0;
			moduleRender = 0;

			// This bit processes the args passed in from the command line
			if(args.Length > 0) {
				foreach(string arg in args) {
					int myInt;
					// Any argument that parses as an integer is taken as the map width, and the
					// height becomes half of it. For example "800" gives 800x400.
					bool converts = int.TryParse(arg,out myInt);
					if(arg.Contains(".csv")){
						if(File.Exists(arg)){
							file = arg;
						}
					}
					if(arg=="texture") moduleRender = 1;
					if(arg=="polar") projection = "Polars";
					if(arg=="fast") fastMode = 1;
					if(converts) {
						mapWidth = double.Parse(arg);
						mapHeight = mapWidth/2;
					}
					if(arg=="grey") isaCLRMode = "greyscale";
					if(arg=="special1") isaCLRMode = "special1";
					if(arg=="natural") isaCLRMode = "natural";
					if(arg=="gapaway") gapAway = 1;
					if(arg=="scale") { 
						scaleOn = 1;
					}
					if(arg=="mercator") projection = "mercator";
					if(arg.StartsWith("azimuthal")) {
						// "azimuthal" is 9 characters long, so the suffix is only "NP" or "SP". A
						// bare "azimuthal" changes nothing.
						if(arg.Substring(9)!="") {
							if(arg.Substring(9)=="NP") {
								projection = "azimuthalNP";
							} else if(arg.Substring(9)=="SP") {
								projection = "azimuthalSP";
							} else {
								System.Console.WriteLine("Azimuthal projection supports azimuthalNP and azimuthalSP for north and south pole");
							}
						}
					}
					if(arg.StartsWith("grid")) {
						if(arg.Substring(4)!="") {
							//Black grid line maybe?
							if(arg.Substring(4).StartsWith("b")) {
								gridColor = Color.Black;
								gridSeparation = int.Parse(arg.Substring(5));
								// The spacing must divide both 360 and 180 evenly so the lines
								// meet the map edges. grid15 gives 24 and 12 and is accepted.
								// grid25 gives 14.4 and is rejected.
								if((360/gridSeparation-Math.Floor(360/gridSeparation))==0 
								  	&& (180/gridSeparation-Math.Floor(180/gridSeparation))==0) {
									grid = 1;
								} else {
									System.Console.WriteLine("360 and 180 must be divisible by the number. Example grid15. Ignoring option");
								}
							} else if(arg.Substring(4).StartsWith("w")) {
								gridColor = Color.White;
								gridSeparation = int.Parse(arg.Substring(5));
								if((360/gridSeparation-Math.Floor(360/gridSeparation))==0 
								  	&& (180/gridSeparation-Math.Floor(180/gridSeparation))==0) {
									grid = 1;
								} else {
									System.Console.WriteLine("360 and 180 must be divisible by the number. Example grid15. Ignoring option");
								}
							} else {
								System.Console.WriteLine("You need to specify black or white lines, using black");
								gridColor = Color.Black;
								gridSeparation = int.Parse(arg.Substring(4));
								if((360/gridSeparation-Math.Floor(360/gridSeparation))==0 
								  	&& (180/gridSeparation-Math.Floor(180/gridSeparation))==0) {
									grid = 1;
								} else {
									System.Console.WriteLine("360 and 180 must be divisible by the number. Example grid15. Ignoring option");
								}
							}
						} else {
							grid = 1;
							gridSeparation = 30;
							gridColor = Color.Black;
						}
					}
					// "top<n>" and "bot<n>" fix the upper or lower colour limit. Fixing a limit
					// stops the data scan from moving that end.
					if(arg.StartsWith("top")) {
						if(arg.Substring(3)!="") {
							customTop = 1;
							isaCLRmaxElevation = double.Parse(arg.Substring(3));
						} else {
							System.Console.WriteLine("You need to provide a number along with \"top\". Example top3000. Ignoring option.");
						}
					}
					if(arg.StartsWith("bot")) {
						if(arg.Substring(3)!="") {
							customBottom = 1;
							isaCLRminElevation = double.Parse(arg.Substring(3));
						} else {
							System.Console.WriteLine("You need to provide a number along with \"bot\". Example bot-500. Ignoring option.");
						}
					}
					if(arg=="autoscale") autoScale = 1;
				}
			}
			// The scale strip is 10% of the map height that the options leave. At 400x200 that is
			// 20 pixels added below the map.
			if(scaleOn == 1) mapHeightScale = 0.1*mapHeight;
			// Load up the hi/lo elevations for modules use if the texture ("texture") is passed in as an option
			if(moduleRender == 1) {
				// Each line of hilo.dat is "Name;low;high". Only Kerbin, Mun and Minmus are read,
				// and each needs at least three fields or the index throws.
				if(File.Exists("hilo.dat")){
					string[] hiloLines = System.IO.File.ReadAllLines("hilo.dat");
					foreach(string line in hiloLines)
					{
						string[] hilo = line.Split(';');
						if(hilo[0]=="Kerbin") {
							kerbinLo = double.Parse(hilo[1],ni);
							kerbinHi = double.Parse(hilo[2],ni);
						}
						if(hilo[0]=="Mun") {
							munLo = double.Parse(hilo[1],ni);
							munHi = double.Parse(hilo[2],ni);
						}
						if(hilo[0]=="Minmus") {
							minmusLo = double.Parse(hilo[1],ni);
							minmusHi = double.Parse(hilo[2],ni);
						}
					}
					System.Console.WriteLine("loading hilo.dat");
				} else {
					System.Console.WriteLine("hilo.dat not found!!");
				}
			}
			// Here we get the list of CSV files in the current directory, or the one named on the command line
			string[] files = Directory.GetFiles(currentPath,"*elevation.csv");
			if(file != null) files = new string[] {file};
			foreach(string f in files) {
				if(f!=null) {
					// Attempt to scale down the resolution if this is a module texture run
					if(moduleRender == 1) {
						// Module textures ignore the command-line size and limits. They always
						// render 400x200, and the limits below are replaced per body from
						// hilo.dat.
						mapWidth = 400;
						mapHeight = 200;
						mapHeightScale = 0.1*mapHeight;
						customTop = 1;
						customBottom = 1;
						grid = 0;
						isaCLRmaxElevation = 3500;
						isaCLRminElevation = -500;
						autoScale = 0;
						scaleOn = 1;
					}
					// Limits that were not fixed by the user are reset to 0 for each file, so the
					// previous file's scan does not widen this one.
					if(customTop==0) isaCLRmaxElevation = 0;
					if(customBottom==0) isaCLRminElevation = 0;
					string filenameSave = f;
					// The name must contain an underscore before "elevation.csv", otherwise
					// LastIndexOf returns -1 and Remove throws. For example
					// "C:\maps\Kerbin_elevation.csv" becomes "C:\maps\Kerbin" and then "Kerbin"
					// below.
					int underBarInd = filenameSave.LastIndexOf('_');
					filenameSave = filenameSave.Remove(underBarInd);
					System.Console.WriteLine("id= " + filenameSave);
					// Remove anything before the last folder separator
					underBarInd = filenameSave.LastIndexOf(Path.DirectorySeparatorChar)+1;
					filenameSave = filenameSave.Substring(underBarInd);
					// Set up some fixed internal variables based on the projection chosen, but the options can be overridden
					if(projection == "mercator" || projection == "azimuthalNP" || projection == "azimuthalSP") {
						// These projections draw into a square image. The change stays in
						// mapHeight for every later file.
						mapHeight = mapWidth;
					}
					if(moduleRender == 1) {
						scaleOn = 0;
						// The module texture strip is 56 pixels tall with no scale bar drawn, so
						// the bottom of the image stays black.
						mapHeightScale = 56;
						if(filenameSave=="Kerbin") {
							isaCLRmaxElevation = kerbinHi;
							isaCLRminElevation = kerbinLo;
						}
						if(filenameSave=="Mun") {
							isaCLRmaxElevation = munHi;
							isaCLRminElevation = munLo;
						}
						if(filenameSave=="Minmus") {
							isaCLRmaxElevation = minmusHi;
							isaCLRminElevation = minmusLo;
						}
					} else {
						// Autoscale the extreme top and bottom of the color table if available
						using (var fileInput = new System.IO.StreamReader(f))
						{
							String line;
							while ((line = fileInput.ReadLine()) != null)
							{
								string[] points = line.Split(';');
								// Every line needs at least three ';'-separated fields, with
								// elevation third. A short or non-numeric line throws here.
								if(customTop==0 && isaCLRmaxElevation < double.Parse(points[2],ni)) isaCLRmaxElevation = double.Parse(points[2],ni);
								if(customBottom==0 && isaCLRminElevation > double.Parse(points[2],ni)) isaCLRminElevation = double.Parse(points[2],ni);
							}
						}
					}
					/* Create image color border with the bitmap class*/
					using (bmp = new Bitmap((int)mapWidth,(int)(mapHeight+mapHeightScale))) {
						using (gfx = Graphics.FromImage(bmp)) {
							gfx.Clear(Color.Black);
							using (var fileInput = new System.IO.StreamReader(f))
							{
								// Get the limits of the map within this CSV file if available
								lowestElevation = 0;
								lowestLongitude = 0;
								lowestLatitude = 0;
								highestElevation = 0;
								highestLongitude = 0;
								highestLatitude = 0;
								String line;
								while ((line = fileInput.ReadLine()) != null)
								{
									string[] points = line.Split(';');
									// The CSV order is latitude;longitude;elevation.
									pixYfloat = double.Parse(points[0],ni);
									pixXfloat = double.Parse(points[1],ni);
									elevation = double.Parse(points[2],ni);
									
									// Some elevation or color selection algorithm goes in here
									if(pixYfloat < -90) pixYfloat = pixYfloat+180;
									if(pixYfloat > 90) pixYfloat = pixYfloat-180;
									if(pixXfloat < -180) pixXfloat = pixXfloat+360;
									if(pixXfloat > 180) pixXfloat = pixXfloat-360;
									
									// A record that the projection does not place stays left of the image and is not drawn
									pixX = -1;
									// Set projection mode, "ISA" is the standard starting projection which all others are based upon
									if(projection == "ISA") {
										// Equirectangular mapping. At 400x200, latitude 90 gives y
										// 0, latitude -90 gives y 199, longitude -180 gives x 0
										// and longitude 180 gives x 399.
										pixY = (int)Math.Round((pixYfloat-90)*-1*((mapHeight-1)/180));
										pixX = (int)Math.Round((pixXfloat+180)*((mapWidth-1)/360));
									
									}
									// Mercator projection math (See wikipedia article on Mercator): https://en.wikipedia.org/wiki/Mercator_projection
									if(projection == "mercator") {
										// Mercator y runs to infinity at the poles. Near ±85.0511°
										// the value mercatorY reaches 0 or 1, which fills the square
										// image exactly.
										if(pixYfloat > -85.05112878 && pixYfloat < 85.05112878) {
											double mercatorX = (pixXfloat+180)/360;
											double sinLatitude = Math.Sin(pixYfloat*Math.PI/180);
											// At latitude 0, sinLatitude is 0 and the log is 0, so mercatorY
											// is 0.5 and the point lands on the middle row.
											double mercatorY = 0.5-(Math.Log((1+sinLatitude)/(1-sinLatitude)))/(4*Math.PI);
											// Needed the +0.5 because if not, there's a gap.
											// As in the a pixels wide strip of black space runs down the "International Dateline"
											// or the +180/-180 "line". Not sure why, but this fixes it.
											pixX = (int)Math.Round(mercatorX*(mapWidth-1));	
											pixY = (int)Math.Round(mercatorY*(mapWidth-1)+0.5);	
										}
									}
									/* with radius r=(mapWidth-1)/2 and coordinates laitude L and longitude l
									 * The equations for mapping points to locations on a 2D image are:
									 * x = r*cos(L)*cos(l) + r
									 * y = r*cos(L)*sin(l) + r
									 */
									if(projection == "azimuthalNP") {
										// Only the north hemisphere is drawn. Latitude 90 has cos
										// 0 and lands at the centre, and the equator lands on the
										// circle of radius (mapWidth-1)/2.
										if(pixYfloat > 0) {
											pixX = (int)Math.Round((mapWidth-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Cos(pixXfloat*Math.PI/180)
												+((mapWidth)/2));
											pixY = (int)Math.Round((mapWidth-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Sin(pixXfloat*Math.PI/180)
												+((mapWidth)/2));
										}
									}
									if(projection == "azimuthalSP") {
										if(pixYfloat < 0) {
											pixX = (int)Math.Round((mapWidth-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Cos(pixXfloat*Math.PI/180)
												+((mapWidth)/2));
											pixY = (int)Math.Round((mapWidth-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Sin(pixXfloat*Math.PI/180)
												+((mapWidth)/2));
										}
									}
									// Two polar discs side by side, each with radius
									// (mapWidth/2-1)/2 and centred at mapWidth/4. The south disc
									// is shifted right by half the width.
									if(projection == "Polars") {
										if(pixYfloat > 0) {
											pixX = (int)Math.Round((mapWidth/2-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Cos(pixXfloat*Math.PI/180)
												+(mapWidth)/4);
											pixY = (int)Math.Round((mapWidth/2-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Sin(pixXfloat*Math.PI/180)
												+(mapWidth)/4);
										}
										if(pixYfloat < 0) {
											pixX = (int)Math.Round((mapWidth/2-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Cos(pixXfloat*Math.PI/180)
												+(mapWidth)/4)+(int)(mapWidth/2);
											pixY = (int)Math.Round((mapWidth/2-1)/2*Math.Cos(pixYfloat*Math.PI/180)*Math.Sin(pixXfloat*Math.PI/180)
												+(mapWidth)/4);
										}
									}
									//Some colors things:
									if(isaCLRMode == "Topo") {
									//From 0m-255m (55). On the last 51 steps: Change only red from 51 to 255
										double maxRange = (isaCLRmaxElevation-isaCLRminElevation)/1478;
										// Rounded to a whole step and held at 0 below the lower
										// limit, so every value falls in a band.
										colorValue = Math.Round((elevation-isaCLRminElevation)/maxRange);
										if(colorValue < 0) colorValue = 0;
										if(colorValue >= 0 && colorValue <=  51) {
											isaRed = (int)Math.Round(51+colorValue);
											isaGreen = 0;
											isaBlue = (int)Math.Round(57+colorValue);
										}
										if(colorValue >= 52 && colorValue <=  98) {
											isaRed = (int)Math.Round(102-(colorValue+4));
											isaGreen = 0;
											isaBlue = (int)Math.Round(56+colorValue);
										}
										// Band edges here match the scale bar stops. For example
										// 99/1478 ≈ 0.066 and 201/1478 ≈ 0.136.
										if(colorValue >= 99 && colorValue <=  200) {
											isaRed = 0;
											isaGreen = 0;
											isaBlue = (int)Math.Round(154+colorValue-99);
										}
										if(colorValue >= 201 && colorValue <=  456) {
											isaRed = 0;
											isaGreen = (int)Math.Round(colorValue-201);
											isaBlue = 255;
										}
										if(colorValue >= 457 && colorValue <=  712) {
											isaRed = 0;
											isaGreen = 255;
											isaBlue = (int)Math.Round(255-(colorValue-457));
										}
										if(colorValue >= 713 && colorValue <=  968) {
											isaRed = (int)Math.Round(colorValue-713);
											isaGreen = 255;
											isaBlue = 0;
										}
										if(colorValue >= 968 && colorValue <=  1223) {
											isaRed = 255;
											isaGreen = (int)Math.Round(255-(colorValue-968));
											isaBlue = 0;
										}
										if(colorValue >= 1223 && colorValue <=  1478) {
											isaRed = 255;
											isaGreen = (int)Math.Round(colorValue-1223);
											isaBlue = (int)Math.Round(colorValue-1223);
										}
										// Anything above the span is drawn white.
										if(colorValue > 1478) {
											isaRed = 255;
											isaGreen = 255;
											isaBlue = 255;
										}
									}
									if(isaCLRMode == "natural") {
										//Color algorithm taken from htp://www.shadedrelief.com/natural3/pages/textures.html
										//No maximum Range
										
										if(elevation <= -1000) {
											isaRed = 65;
											isaGreen = 62;
											isaBlue = 205;
										}
										if(elevation > -1000  && elevation < 0) {
											isaRed = (int)Math.Round(65-elevation*(0));
											isaGreen = (int)Math.Round(62-elevation*(0));
											isaBlue = (int)Math.Round(205-elevation*(0));
										}
										//50m
										if(elevation >= 0 && elevation <=  50) {
											isaRed = (int)Math.Round(1+elevation*(0.62));
											isaGreen = (int)Math.Round(100+elevation*(0.54));
											isaBlue = (int)Math.Round(73-elevation*(0.30));
										}
										//200m more to 250M
										if(elevation > 50 && elevation <=  250) {
											isaRed = (int)Math.Round(32+elevation*(0.816));
											isaGreen = (int)Math.Round(127+elevation*(0.392));
											isaBlue = (int)Math.Round(58+elevation*(0.328));
										}
										//750m more to 1000
										if(elevation > 250 && elevation <=  1000) {
											isaRed = (int)Math.Round(236-elevation*(0.088));
											isaGreen = (int)Math.Round(225-elevation*(0.159));
											isaBlue = (int)Math.Round(140-elevation*(0.14));
										}
										//1000m more to 2000
										if(elevation > 1000 && elevation <=  2000) {
											isaRed = (int)Math.Round(148-elevation*(0.012));
											isaGreen = (int)Math.Round(66-elevation*(0.017));
											isaBlue = (int)Math.Round(0+elevation*(0.016));
										}
										//1500 more to 3500
										if(elevation > 2000 && elevation <=  3500) {
											isaRed = (int)Math.Round(124-elevation*(0.003142857142857143));
											isaGreen = (int)Math.Round(32+elevation*(0.02));
											isaBlue = (int)Math.Round(32+elevation*(0.021142857142857144));
										}
										// The colour grows without bound above 3500 m, so each
										// channel is capped at 255 before Color.FromArgb sees it.
										if(elevation > 3500) {
											isaRed = (int)Math.Round(113+elevation*(0.071));
											isaGreen = (int)Math.Round(102+elevation*(0.0765));
											isaBlue = (int)Math.Round(106+elevation*(0.0745));
											if(isaRed > 255) isaRed = 255;
											if(isaGreen > 255) isaGreen = 255;
											if(isaBlue > 255) isaBlue = 255;
										}
									}
									if(isaCLRMode == "special1") {
										// General massive testing zone
										isaRed = 0;
										isaGreen = 0;
										isaBlue = 0;
											if(elevation >= -1000 && elevation <= -1) {
												// Only values from -1000 to -1 m get an ocean tint
												// here. Its size depends on the span between the
												// limits, and the division is by 0 if they are
												// equal.
												isaRed = (int)Math.Round(0-elevation * (1/(isaCLRmaxElevation - isaCLRminElevation)));
												isaGreen = (int)Math.Round(41- elevation * (-32/(isaCLRmaxElevation - isaCLRminElevation)));
												isaBlue = (int)Math.Round(83- elevation * (-27/(isaCLRmaxElevation - isaCLRminElevation)));
											}
											// Orbit tracks!
											if(elevation == 30 && filenameSave == "Kerbin") {
												if(pixYfloat < -70 || pixYfloat > 70) {
														isaRed = 255;
														isaGreen = 255;
														isaBlue = 255;
												}

											}
											//White clouds
											if(elevation > 5000) {
												isaRed = 255;
												isaGreen = 255;
												isaBlue = 255;
											} else if((pixYfloat <= -10 || pixYfloat >= 10) && elevation > 4900) {
												isaRed = 255;
												isaGreen = 255;
												isaBlue = 255;
											}
									}
									if(isaCLRMode == "greyscale") {
										// With user limits, values can fall outside the span, so
										// they are clamped to 0..255. Without them, both limits
										// came from this file's scan, so values stay in range.
										if(customTop==1 || customBottom==1) {
											double maxRange = (isaCLRmaxElevation-isaCLRminElevation)/255;
											double greyValue = (elevation+(-1*isaCLRminElevation))/maxRange;
											if(greyValue > 255) greyValue = 255;
											if(greyValue < 0) greyValue = 0;
											isaRed = (int)Math.Round(greyValue);
											isaGreen = (int)Math.Round(greyValue);
											isaBlue = (int)Math.Round(greyValue);
										}
										else {
											double maxRange = (isaCLRmaxElevation-isaCLRminElevation)/255;
											double greyValue = (elevation+(-1*isaCLRminElevation))/maxRange;
											isaRed = (int)Math.Round(greyValue);
											isaGreen = (int)Math.Round(greyValue);
											isaBlue = (int)Math.Round(greyValue);
										}
									}
									
									// Block out BLACK pixels from the system if there were any missing
									if(isaRed == 0 && isaBlue == 0 && isaGreen == 0) {
										//have no meaning
									} else {

										//Do not try to set pixels outside of our image boundaries
										if(pixX >= 0 && pixX < mapWidth && pixY >= 0 && pixY < mapHeight) {
											if(fastMode == 0) {
												//Try to do smoothing between the data points by taking the average of two pixels
												if(bmp.GetPixel(pixX,pixY).R == 0 && 
												   bmp.GetPixel(pixX,pixY).G == 0 && 
												   bmp.GetPixel(pixX,pixY).B == 0) {
												bmp.SetPixel(pixX,pixY,Color.FromArgb(isaRed,isaGreen,isaBlue));
												} else {
													isaRed = (int)Math.Round((isaRed+bmp.GetPixel(pixX,pixY).R)/2.0);
													isaGreen = (int)Math.Round((isaGreen+bmp.GetPixel(pixX,pixY).G)/2.0);
													isaBlue = (int)Math.Round((isaBlue+bmp.GetPixel(pixX,pixY).B)/2.0);
													bmp.SetPixel(pixX,pixY,Color.FromArgb(isaRed,isaGreen,isaBlue));
												}
											} else {
												// Fast mode overwrites instead, so the last record
												// for a pixel wins.
												bmp.SetPixel(pixX,pixY,Color.FromArgb(isaRed,isaGreen,isaBlue));
											}
										}
									}
									
									//Things that may be useful in the future
									measurements++;
									if(elevation > highestElevation) {
										highestElevation = elevation;
										highestLongitude = pixXfloat;
										highestLatitude = pixYfloat;
									}
									if(elevation < lowestElevation) {
										lowestElevation = elevation;
										lowestLongitude = pixXfloat;
										lowestLatitude = pixYfloat;
									}
								}
							}
							// Fill each black pixel of the map with the average colour of its plotted
							// neighbours, read from a copy so that filled pixels do not spread further
							if(gapAway == 1) {
								using (Bitmap plotted = new Bitmap(bmp)) {
									for(pixelLine=0;pixelLine<mapHeight;pixelLine++) {
										for(pixelRow=0;pixelRow<mapWidth;pixelRow++) {
											Color pixel = plotted.GetPixel(pixelRow,pixelLine);
											if(pixel.R == 0 && pixel.G == 0 && pixel.B == 0) {
												pixelsAround = 0;
												pixelsAroundRed = 0;
												pixelsAroundGreen = 0;
												pixelsAroundBlue = 0;
												for(int aroundY=pixelLine-1;aroundY<=pixelLine+1;aroundY++) {
													for(int aroundX=pixelRow-1;aroundX<=pixelRow+1;aroundX++) {
														if(aroundX >= 0 && aroundX < mapWidth && aroundY >= 0 && aroundY < mapHeight) {
															Color around = plotted.GetPixel(aroundX,aroundY);
															// The pixel itself is black, so only neighbours count
															if(around.R != 0 || around.G != 0 || around.B != 0) {
																pixelsAround++;
																pixelsAroundRed = pixelsAroundRed+around.R;
																pixelsAroundGreen = pixelsAroundGreen+around.G;
																pixelsAroundBlue = pixelsAroundBlue+around.B;
															}
														}
													}
												}
												if(pixelsAround > 0) {
													bmp.SetPixel(pixelRow,pixelLine,Color.FromArgb((int)Math.Round(pixelsAroundRed/pixelsAround),
														(int)Math.Round(pixelsAroundGreen/pixelsAround),(int)Math.Round(pixelsAroundBlue/pixelsAround)));
												}
											}
										}
									}
								}
							}
							// Grid overlay data points add
							if(grid == 1 && projection != "Polars") {
								// Meridians start one spacing east of -180, so the left edge has
								// no line but +180 does. Each is stepped one pixel row at a time
								// in ISA, and ten times finer in the round projections so the
								// curves have no gaps.
								for(gridLon=-180+gridSeparation;gridLon<=180;gridLon=gridLon+gridSeparation) {
									for(gridLat=-90;gridLat<=90;) {
										if(projection == "ISA") {
											int gridX = (int)Math.Round((gridLon+180)*((mapWidth-1)/360));
											int gridY = (int)Math.Round((gridLat-90)*-1*((mapHeight-1)/180));
											// SetPixel throws outside the bitmap. The ISA values
											// stay within 0..width-1 and 0..height-1 by the same
											// formula as the data.
											bmp.SetPixel(gridX,gridY,gridColor);
											// This line marker adds pixels to the left of the desired pixel
											gridLat = gridLat+180/(mapHeight-1);
											continue;
										}
										if(projection == "azimuthalNP") {
											// The north view stops one grid spacing short of the
											// pole, so meridians do not crowd together at the
											// centre.
											if((gridLat > 0 & gridLat < (90-gridSeparation))) {
												int gridX = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Cos(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												int gridY = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Sin(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												bmp.SetPixel(gridX,gridY,gridColor);
												gridLat = gridLat+180/((10*mapHeight)-1);
												continue;
											} else {
												gridLat = gridLat+180/((10*mapHeight)-1);
												continue;
											}
										}
										if(projection == "azimuthalSP") {
											if((gridLat < 0 & gridLat > (-90+gridSeparation))) {
												int gridX = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Cos(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												int gridY = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Sin(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												bmp.SetPixel(gridX,gridY,gridColor);
												gridLat = gridLat+180/((10*mapHeight)-1);
												continue;
											} else {
												gridLat = gridLat+180/((10*mapHeight)-1);
												continue;
											}
										}
										if(projection == "mercator") {
											if(gridLat > -85.05112878 && gridLat < 85.05112878) {
											double mercatorX = (gridLon+180)/360;
											double sinLatitude = Math.Sin(gridLat*Math.PI/180);
											double mercatorY = 0.5-(Math.Log((1+sinLatitude)/(1-sinLatitude)))/(4*Math.PI);
											int gridX = (int)Math.Round(mercatorX*(mapWidth-1));	
											int gridY = (int)Math.Round(mercatorY*(mapWidth-1));	
												bmp.SetPixel(gridX,gridY,gridColor);
												gridLat = gridLat+180/((10*mapHeight)-1);
											} else {
												gridLat = gridLat+180/((10*mapHeight)-1);
												continue;
											}
										}
									}
								}
								// Parallels skip ±90, because those are single points in the round
								// projections and the edge rows in ISA.
								for(gridLat=-90+gridSeparation;gridLat<=(90-gridSeparation);gridLat=gridLat+gridSeparation) {
									for(gridLon=-180;gridLon<=180;) {
										if(projection == "ISA") {
											int gridX = (int)Math.Round((gridLon+180)*((mapWidth-1)/360));
											int gridY = (int)Math.Round((gridLat-90)*-1*((mapHeight-1)/180));
											bmp.SetPixel(gridX,gridY,gridColor);
											gridLon = gridLon+360/(mapWidth-1);
											continue;
										}
										if(projection == "azimuthalNP") {
											if(gridLat > 0) {
												int gridX = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Cos(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												int gridY = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Sin(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												bmp.SetPixel(gridX,gridY,gridColor);
												gridLon = gridLon+360/((10*mapHeight)-1);
												continue;
											} else {
												gridLon = gridLon+360/((10*mapHeight)-1);
												continue;
											}
										}
										if(projection == "azimuthalSP") {
											if(gridLat < 0) {
												int gridX = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Cos(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												int gridY = (int)Math.Round((mapWidth-1)/2*Math.Cos(gridLat*Math.PI/180)*Math.Sin(gridLon*Math.PI/180)
													+((mapWidth-1)/2));
												bmp.SetPixel(gridX,gridY,gridColor);
												gridLon = gridLon+360/((10*mapHeight)-1);
												continue;
											} else {
												gridLon = gridLon+360/((10*mapHeight)-1);
												continue;
											}
										}
										if(projection == "mercator") {
											if(gridLat > -85.05112878 && gridLat < 85.05112878) {
												double mercatorX = (gridLon+180)/360;
												double sinLatitude = Math.Sin(gridLat*Math.PI/180);
												double mercatorY = 0.5-(Math.Log((1+sinLatitude)/(1-sinLatitude)))/(4*Math.PI);
												int gridX = (int)Math.Round(mercatorX*(mapWidth-1));	
												int gridY = (int)Math.Round(mercatorY*(mapWidth-1));	
												bmp.SetPixel(gridX,gridY,gridColor);
												gridLon = gridLon+360/((mapHeight)-1);
											} else {
												gridLon = gridLon+360/((mapHeight)-1);
												continue;
											}
										}
									}
								}
							}
							/* Create a nice scale bar under the image is requested to do so */
							if(scaleOn == 1) {
								// Layout of the bar within the strip, using the bar strip height.
								// At 400 wide with a 20 px strip, the white frame is x 40 to 360
								// and y 205 to 215.
								double barLeft = 0.1*mapWidth;
								double barTop = 0.25*mapHeightScale+mapHeight;
								double barWidth = 0.8*mapWidth;
								double barHeight = 0.5*mapHeightScale;
								// These print the white bar color to have the stuff in the right places
								gfx.FillRectangle(Brushes.White, (float)barLeft,(float)barTop,(float)barWidth,(float)barHeight);
								//Create the colors and the color scale placement bar
								Rectangle rect = new Rectangle((int)(barLeft+2), (int)(barTop+2), (int)(barWidth-4), (int)(barHeight-4));
								// The start and end colours are placeholders. InterpolationColors
								// below replaces them with the palette stops.
								LinearGradientBrush linBr = new LinearGradientBrush(rect, Color.White, Color.White, LinearGradientMode.Horizontal);
								if(isaCLRMode == "Topo") {
									Color[] colors =
									{
										Color.FromArgb(51,0,57),
										Color.FromArgb(102,0,108),
										Color.FromArgb(0,0,154),
										Color.FromArgb(0,0,255),
										Color.FromArgb(0,255,255),
										Color.FromArgb(0,255,0),
										Color.FromArgb(255,255,0),
										Color.FromArgb(255,0,0),
										Color.FromArgb(255,255,255)
                    				};
                    				float[] pos =
                    				{
                        				0f, 0.035f, 0.066f, 0.136f, 0.308f, 0.482f, 0.655f, 0.828f, 1f
                    				};
                    				ColorBlend blend = new ColorBlend();
                    				blend.Colors = colors;
                    				blend.Positions = pos;
                    				linBr.InterpolationColors = blend;
                    				gfx.FillRectangle(linBr, (float)(barLeft+2), (float)(barTop+2), (float)(barWidth-6), (float)(barHeight-4));
                    				Font Tahoma = new Font(SystemFonts.DefaultFont.FontFamily, (float)(barHeight/2), FontStyle.Regular);
                    				// The labels show the limits actually used, so an autoscaled
                    				// bar reads the file's own extremes.
                    				gfx.DrawString(isaCLRminElevation+"m",Tahoma, Brushes.White,
                    				               new PointF((float)(0.05*mapWidth),(float)(1.005*barTop)));
                    				gfx.DrawString(isaCLRmaxElevation+"m",Tahoma, Brushes.White,
                    				               new PointF((float)(0.90*mapWidth),(float)(1.005*barTop)));
                    				Tahoma.Dispose();
                    				// The "_scale" suffix is set only for Topo and greyscale. It
                    				// stays set for all later files in the run.
                    				scaleflagfilename = "_scale";
								} else if(isaCLRMode == "greyscale") {
									Color[] colors =
									{
										Color.FromArgb(0,0,0),
										Color.FromArgb(255,255,255)
                    				};
                    				float[] pos =
                    				{
                        				0f, 1f
                    				};
                    				ColorBlend blend = new ColorBlend();
                    				blend.Colors = colors;
                    				blend.Positions = pos;
                    				linBr.InterpolationColors = blend;
                    				gfx.FillRectangle(linBr, (float)(barLeft+2), (float)(barTop+2), (float)(barWidth-6), (float)(barHeight-4));
                    				Font Tahoma = new Font(SystemFonts.DefaultFont.FontFamily, (float)(barHeight/2), FontStyle.Regular);
                    				gfx.DrawString(isaCLRminElevation+"m",Tahoma, Brushes.White,
                    				               new PointF((float)(0.05*mapWidth),(float)(1.005*barTop)));
                    				gfx.DrawString(isaCLRmaxElevation+"m",Tahoma, Brushes.White,
                    				               new PointF((float)(0.90*mapWidth),(float)(1.005*barTop)));
                    				Tahoma.Dispose();
                    				scaleflagfilename = "_scale";
								}
								linBr.Dispose();
							}
							//Save it to the disk as a file now with bmp so it doesn't lock up the file
							if(moduleRender == 1) {
								// Module textures are named by body, projection and palette only,
								// so a rerun overwrites them.
								bmp.Save(currentPath+Path.DirectorySeparatorChar+"gui_"+filenameSave+"_"+projection+"_"+isaCLRMode+".png",System.Drawing.Imaging.ImageFormat.Png);
							} else {
								// Other outputs go to the working directory, and the name records
								// the palette, projection, size and limits used.
								bmp.Save(filenameSave+"_"+isaCLRMode+"_"+projection+"_"+mapWidth+"x"+mapHeight+
								         "_"+isaCLRminElevation+"-"+isaCLRmaxElevation+"m"+scaleflagfilename+".png",System.Drawing.Imaging.ImageFormat.Png);
							}
							// Print some useless statistics
							DateTime endTime = DateTime.Now;
							TimeSpan elapsed = endTime-startTime;
							System.Console.WriteLine("Processed data for "+filenameSave+".");
							System.Console.WriteLine("Processed " + measurements + " measurements in " + elapsed.TotalSeconds + " seconds");
							System.Console.WriteLine("Lowest elevation found in data: " + lowestElevation + " at Lon: " + lowestLongitude + 
							                         " Lat: " + lowestLatitude);
							System.Console.WriteLine("Highest elevation found in data: " + highestElevation + " at Lon: " + highestLongitude + 
							                         " Lat: " + highestLatitude);
							System.Console.WriteLine("DONE");
						}
					}
				}
			}
		}
	}
}
