namespace JalmeTia.Devices.Printing
{
    /// <summary>
    /// The two roll widths a till printer is actually loaded with, and how much of one
    /// a ticket may use.
    ///
    /// A printer's <i>paper</i> and its <i>printable area</i> are different numbers and
    /// the gap between them is the paper edge's non-printable margin — it is not an
    /// error.
    /// </summary>
    public sealed record ReceiptPaper(
        string Name,
        double PaperMillimetres,
        double PrintableMillimetres,
        int Dots,
        int Characters)
    {
        /// <summary>
        /// 203 dots per inch — the head resolution of a thermal receipt printer.
        /// </summary>
        public const double DotsPerInch = 203.0;

        /// <summary>
        /// 576 dots across 80mm. 72mm of it is printable.
        /// </summary>
        public static ReceiptPaper Mm80 { get; } = new("80 mm", 80, 72, 576, 42);

        /// <summary>
        /// 384 dots across 58mm. 48mm of it is printable.
        /// </summary>
        public static ReceiptPaper Mm58 { get; } = new("58 mm", 58, 48, 384, 32);

        /// <summary>
        /// Both widths, widest first.
        /// </summary>
        public static IReadOnlyList<ReceiptPaper> All { get; } = [ Mm80, Mm58 ];

        /// <summary>
        /// The named width, with the 80mm one when the name is not recognised.
        /// </summary>
        public static ReceiptPaper Named(string name)
        {
            // Names are compared exactly, so "80mm" or "80 MM" is not recognised. Any unknown
            // name, including null, falls back to the 80mm roll rather than failing. A mistyped
            // setting therefore prints at 576 dots and 42 characters across.
            return All.FirstOrDefault(p => p.Name == name) ?? Mm80;
        }
    }
}
