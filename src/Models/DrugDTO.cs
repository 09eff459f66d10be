/*
 * Plain property bag describing one drug record: codes, names, supplier, appearance, pack and
 * shelf-life figures, label text and status. It has no behaviour, and AuthorizedDrug comes from
 * Common.
 */
using System;
using Common;

namespace ObvoVo.Models
{
    public class DrugDTO
    {
        public string DrugCode { get; set; }
        public string GenericCode { get; set; }
        public string DrugName { get; set; }
        public string Supplier { get; set; }
        public string Strength { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string GenericName { get; set; }
        public string AltBrand { get; set; }
        public string Schedule { get; set; }
        public string Shape { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// These value-type properties default to false and 0 when never set, so a zero cannot be
        /// told apart from an unset value.
        /// </summary>
        public bool IsCytotoxic { get; set; }
        public int PackSize { get; set; }
        public int ShelfLife { get; set; }
        public AuthorizedDrug Authorized { get; set; }
        public string PrintingDrugName { get; set; }
        public string Presentation { get; set; }
        public string Warning { get; set; }
        public string Direction { get; set; }
        public string APNCode { get; set; }
        public string Status { get; set; }
        public string APNList { get; set; }
    }
}
