// Stand-in for the maker's Common library (see README, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// A patient's scripts with repeats. A repeat counts when it is not Skip and not expired
    /// (monthToExpire months after DateScripted; 0 or less means never). The pickers return the
    /// chosen repeat with IsValid set, or an empty Repeat with IsValid false when none fits.
    /// </summary>
    public class RepeatManager
    {
        public List<Repeat> Repeats { get; set; } = new List<Repeat>();

        public Repeat OldestRepeat(int monthToExpire)
        {
            return Pick(Current(monthToExpire).Where(r => r.RepeatsLeft > 0), true);
        }

        /// <summary>NewMinfos queues a repeat by its ScriptCode, so only repeats with one count.</summary>
        public Repeat OldestRepeatNewMinfos(int monthToExpire)
        {
            return Pick(Current(monthToExpire).Where(r => r.RepeatsLeft > 0 && r.ScriptCode > 0), true);
        }

        public Repeat OldestRepeatWithoutCheckRepeat(int monthToExpire)
        {
            return Pick(Current(monthToExpire), true);
        }

        public Repeat LastRepeat()
        {
            return Pick(All().Where(r => !r.Skip), false);
        }

        public bool HasExpired(int monthToExpire)
        {
            return !Current(monthToExpire).Any();
        }

        public int RepeatsLeft(int monthToExpire)
        {
            return Current(monthToExpire).Sum(r => Math.Max(r.RepeatsLeft, 0));
        }

        public string cuiDrugName(int monthToExpire)
        {
            return OldestRepeat(monthToExpire).DrugName ?? string.Empty;
        }

        public string CuiDrugNameWithoutCheckRepeatLeft(int monthToExpire)
        {
            return OldestRepeatWithoutCheckRepeat(monthToExpire).DrugName ?? string.Empty;
        }

        public bool IsMedChartByDrugCode(string drugCode)
        {
            return All().Any(r => r.DrugCode == drugCode && r.IsMedChart);
        }

        public string InitScriptMedication(bool isMedChart)
        {
            return isMedChart ? "Med Chart" : "Script";
        }

        private static bool IsExpired(Repeat repeat, int monthToExpire)
        {
            return monthToExpire > 0 && repeat.DateScripted.AddMonths(monthToExpire) < DateTime.Now;
        }

        private IEnumerable<Repeat> All()
        {
            return (Repeats ?? new List<Repeat>()).Where(r => r != null);
        }

        private IEnumerable<Repeat> Current(int monthToExpire)
        {
            return All().Where(r => !r.Skip && !IsExpired(r, monthToExpire));
        }

        private static Repeat Pick(IEnumerable<Repeat> repeats, bool oldest)
        {
            var ordered = oldest
                ? repeats.OrderBy(r => r.DateScripted).ThenBy(r => r.ScriptNumber)
                : repeats.OrderByDescending(r => r.DateScripted).ThenByDescending(r => r.ScriptNumber);
            var repeat = ordered.FirstOrDefault();
            if (repeat == null)
                return new Repeat { DrugCode = string.Empty, DrugName = string.Empty, Barcode = string.Empty, RepeatCode = string.Empty, IsValid = false };
            repeat.IsValid = true;
            return repeat;
        }
    }
}
