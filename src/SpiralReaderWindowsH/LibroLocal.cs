/*
 * Holds one locally saved book licence as stored in the LiteDB libros collection. It keeps
 * identifiers, licence and expiry dates, bibliographic text, and integer flags for epub, text,
 * audio, citation, copy and print.
 */
using System;

namespace SpiralReaderWindowsH
{
    public class LibroLocal
    {
        /// <summary>
        /// Id follows LiteDB's default document-key naming, so an Id of 0 is assigned automatically
        /// on insert.
        /// </summary>
        public int Id { get; set; }
        public Int64 idlibro { get; set; }
        /// <summary>
        /// Nullable, though the getLicencia action always fills it, with 0 when the parameter is
        /// absent.
        /// </summary>
        public Int64? ialibrop { get; set; }
        public int prestamo { get; set; }
        public int perpetuidad { get; set; }
        public DateTime f_licencia { get; set; }
        public string licencia { get; set; }
        public string itemkey { get; set; }
        public string titulo { get; set; }
        public string subtitulo { get; set; }
        public string autor { get; set; }
        public string editorial { get; set; }
        public string isbn { get; set; }
        public string isbnebook { get; set; }
        public string edicion { get; set; }
        public string anio { get; set; }
        public string descripcion { get; set; }
        public int epub { get; set; }
        public int textenabled { get; set; }
        public int audioenabled { get; set; }
        public string idioma { get; set; }
        public int citacion { get; set; }
        public DateTime f_vencimiento { get; set; }
        public int lastpage { get; set; }
        public int p_copia { get; set; }
        public int p_impresion { get; set; }
    }
}
