// Stand-in for the maker's Common library (see README, "Stand-ins").
namespace Common
{
    /// <summary>
    /// The dispensing systems a pharmacy can use. Names that are one system share its value.
    /// </summary>
    public enum DispensingSystem
    {
        Fred = 0,
        FredPak = 1,
        Lots = 2,
        LotsPlus = 3,
        ZDispense = 4,
        Aquarius = 5,
        Minfos = 6,
        NewMinfos = 7,
        DispenseWorks = 8,
        FredNXT = 9,
        FredNXTPlus = 10,
        MedChart = 11,
        FredPakNXT = 12,
        PAS = 13,
        FredDispensePlus = 14,
        FredNXTV3 = 15,
        FredDispenseFlex = 16,
        Z = ZDispense,
        ZSystem = ZDispense,
        FredNxt = FredNXT,
        DWPlus = DispenseWorks
    }
}
