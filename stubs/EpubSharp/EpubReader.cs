// Stand-in for the EpubSharp library (not served by any registry here): reads an EPUB through VersOne.Epub and gives its OPF path and NCX table of contents the way SpiralReader's EpubContent calls for.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using EpubSharp.Format;
using VersOne.Epub.Options;
using VersOne.Epub.Schema;

namespace EpubSharp
{
    public static class EpubReader
    {
        private static readonly XNamespace ContainerNs = "urn:oasis:names:tc:opendocument:xmlns:container";

        // Reads the book from a copy of the stream, so the caller's stream stays open and usable
        // when leaveOpen is true; its position is put back where it was.
        public static EpubBook Read(Stream stream, bool leaveOpen)
        {
            var copy = new MemoryStream();
            long start = stream.CanSeek ? stream.Position : 0;
            stream.CopyTo(copy);
            if (stream.CanSeek)
            {
                stream.Position = start;
            }
            if (!leaveOpen)
            {
                stream.Dispose();
            }

            try
            {
                copy.Position = 0;
                string rootFilePath = ReadRootFilePath(copy);
                copy.Position = 0;
                var options = new EpubReaderOptions(EpubReaderOptionsPreset.RELAXED);
                using (var bookRef = VersOne.Epub.EpubReader.OpenBook(copy, options))
                {
                    var navMap = new NcxNapMap();
                    var ncx = bookRef.Schema.Epub2Ncx;
                    if (ncx != null && ncx.NavMap != null)
                    {
                        foreach (var point in ncx.NavMap.Items)
                        {
                            navMap.NavPoints.Add(Convert(point));
                        }
                    }
                    var format = new EpubFormat(new OcfDocument(rootFilePath), new NcxDocument(navMap));
                    return new EpubBook(format);
                }
            }
            finally
            {
                copy.Dispose();
            }
        }

        // The OPF path is the full-path of the first rootfile in META-INF/container.xml.
        private static string ReadRootFilePath(Stream epub)
        {
            using (var zip = new ZipArchive(epub, ZipArchiveMode.Read, true))
            {
                var entry = zip.GetEntry("META-INF/container.xml");
                if (entry == null)
                {
                    throw new InvalidDataException("META-INF/container.xml not found in the EPUB file.");
                }
                XDocument container;
                using (var entryStream = entry.Open())
                {
                    container = XDocument.Load(entryStream);
                }
                var rootFile = container.Descendants(ContainerNs + "rootfile").FirstOrDefault();
                string path = (string)rootFile?.Attribute("full-path");
                if (string.IsNullOrEmpty(path))
                {
                    throw new InvalidDataException("OPF package file path not found in META-INF/container.xml.");
                }
                return path;
            }
        }

        private static NcxNavPoint Convert(Epub2NcxNavigationPoint point)
        {
            var label = point.NavigationLabels?.FirstOrDefault();
            var result = new NcxNavPoint(label?.Text, point.Content?.Source);
            if (point.ChildNavigationPoints != null)
            {
                foreach (var child in point.ChildNavigationPoints)
                {
                    result.NavPoints.Add(Convert(child));
                }
            }
            return result;
        }
    }
}
