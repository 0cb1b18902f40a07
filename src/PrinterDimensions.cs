/*
 * A plain holder of settable layout values: page width, characters per line, logo and QR limits,
 * receipt column widths (with separate item and price widths for bills without a tax column) and
 * three font sizes. It does no computing or checking of its own.
 */
namespace PrinterBridge
{
    public class PrinterDimensions
    {
        public int PageWidth { get; set; }
        public int MaxChars { get; set; }
        public int LogoMaxWidth { get; set; }
        public int LogoMaxHeight { get; set; }
        public int QrSize { get; set; }
        public int ColItemWidth { get; set; }
        public int ColQtyWidth { get; set; }
        public int ColTaxWidth { get; set; }
        public int ColPriceWidth { get; set; }
        public int ColAmtWidth { get; set; }
        public int ColItemWidthNoTax { get; set; }
        public int ColPriceWidthNoTax { get; set; }
        public float FontSizeSmall { get; set; }
        public float FontSizeMedium { get; set; }
        public float FontSizeLarge { get; set; }
    }
}
