/*
 * The data kept by LicenceStore: the licence cache and the trial record.
 */
using System;

namespace DXFExport.Licence
{
    internal class LicenceCache
    {
    }

    internal class EssaiData
    {
        public DateTime DebutUtc { get; set; }
        public DateTime DerniereVueUtc { get; set; }
    }
}
