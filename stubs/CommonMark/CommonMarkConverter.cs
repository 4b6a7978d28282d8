// Stand-in for CommonMark.NET (not served by NuGet here): the one call the ChangeLog window makes,
// handed on to Markdig, which does the Markdown to HTML conversion.
using System.IO;

namespace CommonMark
{
    public static class CommonMarkConverter
    {
        public static void Convert(TextReader source, TextWriter target)
        {
            target.Write(Markdig.Markdown.ToHtml(source.ReadToEnd()));
        }
    }
}
