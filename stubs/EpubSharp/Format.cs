// Stand-in for the EpubSharp library (not served by any registry here): the OCF and NCX parts of a book that SpiralReader reads (OPF path and table of contents).
using System.Collections.Generic;

namespace EpubSharp.Format
{
    public class EpubFormat
    {
        public EpubFormat(OcfDocument ocf, NcxDocument ncx)
        {
            Ocf = ocf;
            Ncx = ncx;
        }

        public OcfDocument Ocf { get; }

        public NcxDocument Ncx { get; }
    }

    public class OcfDocument
    {
        public OcfDocument(string rootFilePath)
        {
            RootFilePath = rootFilePath;
        }

        // Path of the OPF file inside the zip, e.g. "OEBPS/content.opf".
        public string RootFilePath { get; }
    }

    public class NcxDocument
    {
        public NcxDocument(NcxNapMap navMap)
        {
            NavMap = navMap;
        }

        public NcxNapMap NavMap { get; }
    }

    // The name keeps the caller's spelling.
    public class NcxNapMap
    {
        public ICollection<NcxNavPoint> NavPoints { get; } = new List<NcxNavPoint>();
    }

    public class NcxNavPoint
    {
        public NcxNavPoint(string navLabelText, string contentSrc)
        {
            NavLabelText = navLabelText;
            ContentSrc = contentSrc;
        }

        public string NavLabelText { get; }

        // The src as written in toc.ncx, relative to the OPF folder.
        public string ContentSrc { get; }

        public ICollection<NcxNavPoint> NavPoints { get; } = new List<NcxNavPoint>();
    }
}
