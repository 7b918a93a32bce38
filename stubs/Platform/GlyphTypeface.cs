// Stand-in for WPF's System.Windows.Media.GlyphTypeface (PresentationCore is not in Mono). It
// reads a font file's family and subfamily names with SixLabors.Fonts. Only the members that the
// program calls.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SixLabors.Fonts;

namespace System.Windows.Media
{
    public sealed class GlyphTypeface
    {
        public GlyphTypeface(Uri typefaceSource)
        {
            FontDescription font;
            // WPF reports a file that is not a font as a FileFormatException, which is a FormatException.
            try { font = FontDescription.LoadDescription(typefaceSource.LocalPath); }
            catch (Exception ex) when (!(ex is IOException) && !(ex is UnauthorizedAccessException)) { throw new FormatException(ex.Message, ex); }
            var english = CultureInfo.GetCultureInfo("en-US");
            FamilyNames = new Dictionary<CultureInfo, string> { { english, font.FontFamilyInvariantCulture } };
            FaceNames = new Dictionary<CultureInfo, string> { { english, font.FontSubFamilyNameInvariantCulture } };
        }

        public IDictionary<CultureInfo, string> FamilyNames { get; }
        public IDictionary<CultureInfo, string> FaceNames { get; }
    }
}
