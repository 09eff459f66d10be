// Stand-in for the maker's PractiPakPlus library (see README, "Stand-ins").
using System;
using System.IO;
using System.Linq;

namespace PractiPakPlus.WordReport
{
    /// <summary>Report of drugs with no repeats left, one CSV file per patient group; each row is appended as it is added.</summary>
    public class NewScriptsNeededReport
    {
        private readonly string _path;

        public NewScriptsNeededReport(string path, string patientGroupName)
        {
            var group = new string((patientGroupName ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            _path = path ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports",
                "NewScriptsNeeded_" + group + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv");
        }

        public void AddRow(string patientFirstName, string patientLastName, string drugCode, string drugName, double balance, string repeatsLeftText, string scriptMedication)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            if (!File.Exists(_path))
                File.WriteAllText(_path, "First name,Last name,Drug code,Drug name,Balance,Repeats left,Script/Med chart" + Environment.NewLine);
            var cells = new object[] { patientFirstName, patientLastName, drugCode, drugName, balance, repeatsLeftText, scriptMedication };
            File.AppendAllText(_path, string.Join(",", cells.Select(c => "\"" + Convert.ToString(c, System.Globalization.CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\"")) + Environment.NewLine);
        }
    }
}
