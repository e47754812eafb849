namespace OfficeHost
{
    /// <summary>A sheet's page setup, kept as set; printing is Excel's work.</summary>
    public sealed class ExcelPageSetup
    {
        /// <summary>xlPortrait 1, xlLandscape 2.</summary>
        public int Orientation { get; set; } = 1;

        /// <summary>xlPaperA4 9, A3 8, A5 11, letter 1, legal 5.</summary>
        public int PaperSize { get; set; } = 9;

        /// <summary>A percentage, or false when the page count (FitToPagesWide/Tall) decides the size.</summary>
        public object Zoom { get; set; } = 100;

        public object FitToPagesWide { get; set; } = 1;

        public object FitToPagesTall { get; set; } = 1;

        public string PrintArea { get; set; } = "";

        public string PrintTitleRows { get; set; } = "";

        public string PrintTitleColumns { get; set; } = "";

        /// <summary>Points: Excel's normal margins, 0.75 inch top and bottom, 0.7 inch left and right.</summary>
        public double TopMargin { get; set; } = 54;

        public double BottomMargin { get; set; } = 54;

        public double LeftMargin { get; set; } = 50.4;

        public double RightMargin { get; set; } = 50.4;

        public bool CenterHorizontally { get; set; }

        public bool CenterVertically { get; set; }

        public string CenterHeader { get; set; } = "";

        public string CenterFooter { get; set; } = "";

        public bool PrintGridlines { get; set; }
    }
}
