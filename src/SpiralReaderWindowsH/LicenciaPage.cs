/*
 * Records which page of a licence was viewed and when, in UTC.
 */
using System;

namespace SpiralReaderWindowsH
{
    public class LicenciaPage
    {
        public int Id { get; set; }
        public string licencia { get; set; }
        public int pageview { get; set; }
        public DateTime dateview { get; set; }
    }
}
