/*
 * Represents one dispensed script read from a DataRow: status, quantity, drug codes and
 * descriptions, directions, script numbers, dates and deferral. Related objects (drug, queue
 * entry, ZScriptDTO, dispensing system, patient name) hang off it as properties the row
 * constructor leaves empty. ZScriptDTO is a small companion record built from its own row.
 */
using System;
using System.Data;
using System.Linq;
using Common;
using PractiPakPlus.Tools;

namespace ObvoVo.Models
{
    public class ScriptDTO
    {
        public ScriptDTO() { }

        /// <summary>
        /// Reads lower-case column names via Utils; DispensingSystem, SDrug, FullNamePatient,
        /// FredNXTQueue and ZScript stay null or default until assigned.
        /// </summary>
        public ScriptDTO(DataRow dr)
        {
            this.SStatus = Utils.ToZ(dr, "sstatus");
            this.Sqty = Utils.ToD(dr, "sqty");
            this.SDrugCode = Utils.ToZ(dr, "sdrugcode");
            this.SGenCode = Utils.ToZ(dr, "sgencode");
            this.SDrugDesc = Utils.ToZ(dr, "sdrugdesc");
            this.SAltDecs = Utils.ToZ(dr, "saltdesc");
            this.SSigs = Utils.ToZ(dr, "ssigs");
            // Script, patient and dispense numbers are held as 64-bit longs, and DateScripted
            // comes from the srxdate column.
            this.SRxno = Utils.TOL(dr, "srxno");
            this.SDispDate = Utils.ToDT(dr, "sdispdate");
            this.SPatNo = Utils.TOL(dr, "spatno");
            this.SOrigRxno = Utils.TOL(dr, "sorigrxno");
            this.SMaxDisp = Utils.TOL(dr, "smaxdisp");
            this.SDispno = Utils.TOL(dr, "sdispno");
            this.DateScripted = Utils.ToDT(dr, "srxdate");
            this.SDeferred = Utils.ToBool(dr, "sdeferred");
            // SCRIPTCODE is optional: a missing column or DBNull leaves ScriptCode null rather
            // than 0, so absence differs from a zero code; a non-numeric value makes
            // Convert.ToInt32 throw.
            if (dr.Table.Columns.Contains("SCRIPTCODE") && dr["SCRIPTCODE"] != DBNull.Value)
            {
                this.ScriptCode = Convert.ToInt32(dr["SCRIPTCODE"]);
            }
        }

        public string SStatus { get; set; }
        public double Sqty { get; set; }
        public string SDrugCode { get; set; }
        public string SGenCode { get; set; }
        public string SDrugDesc { get; set; }
        public string SAltDecs { get; set; }
        public string SSigs { get; set; }
        public long SRxno { get; set; }
        public DateTime SDispDate { get; set; }
        public long SPatNo { get; set; }
        public long SOrigRxno { get; set; }
        public long SMaxDisp { get; set; }
        public long SDispno { get; set; }
        public DispensingSystem DispensingSystem { get; set; } 
        public DrugDTO SDrug { get; set; }
        public string FullNamePatient { get; set; }
        public FredNXTQueuetDTO FredNXTQueue { get; set; }
        public DateTime DateScripted { get; set; }
        public ZScriptDTO ZScript { get; set; }     
        public Boolean SDeferred { get; set; }
        public int? ScriptCode { get; set; }
    }

    /// <summary>
    /// Companion record built from a row with ScriptID, IsRepeatFilled and IsReg24 columns;
    /// ScriptDTO refers to it through ZScript.
    /// </summary>
    public class ZScriptDTO
	{
        public ZScriptDTO() { }

        public ZScriptDTO(DataRow dr)
        {
            this.Id = Utils.ToZ(dr, "ScriptID");
            this.IsRepeatFilled = Utils.ToBool(dr, "IsRepeatFilled");
            this.IsReg24 = Utils.ToBool(dr, "IsReg24");
        }

        public string Id { get; set; }
        public Boolean IsRepeatFilled { get; set; }
        public Boolean IsReg24 { get; set; }
    }
}
