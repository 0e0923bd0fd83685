using System.IO;
using Tesseract;

namespace StashLens.ItemVision;

/// <summary>
/// Settings of one <see cref="VisionEngine"/>. The static members are process-wide; everything
/// else belongs to the engine that was given this instance and may be changed between calls.
/// </summary>
public sealed class Config
{
    /// <summary>When true, the engines append what they found to <see cref="Path.LogFile"/>.</summary>
    public static bool LogDebug { get; set; }
    public Path PathConfig { get; set; } = new();
    public Processing ProcessingConfig { get; set; } = new();

    internal static void Log(string message)
    {
        if (LogDebug && Path.LogFile.Length > 0) File.AppendAllText(Path.LogFile, $"{DateTime.Now:O} {message}{Environment.NewLine}");
    }

    public sealed class Path
    {
        public static string LogFile { get; set; } = "";
        /// <summary>Folder searched for the native Tesseract and Leptonica libraries.</summary>
        public static string TesseractLibSearchPath { get => TesseractEnviornment.CustomSearchPath; set => TesseractEnviornment.CustomSearchPath = value; }
        /// <summary>Folder holding eng.traineddata, used to read Inspect titles.</summary>
        public string TrainedData { get; set; } = "";
        /// <summary>Folder of reference icons, each named after its item id (id.png).</summary>
        public string StaticIcons { get; set; } = "";
    }

    public sealed class Processing
    {
        /// <summary>UI scale of the screenshot: 1 at 1920 x 1080, where one grid cell is 63 px.</summary>
        public float Scale { get; set; } = 1f;
        /// <summary>Keeps decoded reference icons in memory instead of reading them for every match.</summary>
        public bool UseCache { get; set; } = true;
        public Icon IconConfig { get; set; } = new();
        public Inventory InventoryConfig { get; set; } = new();

        /// <summary>The game's UI scales with the smaller of width/1920 and height/1080.</summary>
        public static float Resolution2Scale(int width, int height) => Math.Min(width / 1920f, height / 1080f);

        public sealed class Icon
        {
            /// <summary>Loads the reference icons so located cells are identified by image.</summary>
            public bool UseStaticIcons { get; set; }
            /// <summary>Also matches non-square references turned 90 degrees.</summary>
            public bool ScanRotatedIcons { get; set; }
            public ScanModes ScanMode { get; set; } = ScanModes.Contours;

            /// <summary>Contours: cells are found as OpenCV contours of a pixel mask.</summary>
            public enum ScanModes { Contours }
        }

        public sealed class Inventory
        {
            /// <summary>
            /// True: the cell is found by the highlight colour range. False: by the grid's edges.
            /// </summary>
            public bool OptimizeHighlighted { get; set; } = true;
            /// <summary>Inclusive HSV range (hue 0-255) of a highlighted cell's background.</summary>
            public (int H, int S, int V) MinHighlightingColor { get; set; } = (0, 0, 80);
            public (int H, int S, int V) MaxHighlightingColor { get; set; } = (255, 3, 100);
        }
    }
}
