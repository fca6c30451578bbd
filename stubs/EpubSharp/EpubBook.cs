// Stand-in for the EpubSharp library (not served by any registry here): the book object SpiralReader reads Format from.
using EpubSharp.Format;

namespace EpubSharp
{
    public class EpubBook
    {
        public EpubBook(EpubFormat format)
        {
            Format = format;
        }

        public EpubFormat Format { get; }
    }
}
