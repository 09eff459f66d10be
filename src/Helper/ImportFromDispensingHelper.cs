/*
 * Turns dispensing-system data rows into patient, doctor and patient-detail objects for import.
 * GetPatients loads a patient table through the injected integration helper and normalises it for
 * display. GetPatientDto builds a patient from one row and, when the row names a doctor code,
 * looks the doctor up and attaches it. LoadPatDet maps a detail row, and
 * LocatePatientPhotoForFredPak fills a patient's photo from a JPEG found beside the given path,
 * logging rather than throwing on failure.
 */
using Common;
using ObvoVo.Models;
using NLog;
using PractiPakPlus.Models;
using PractiPakPlus.Tools;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ObvoVo.Helper
{
    public class ImportFromDispensingHelper
    {
        private static Logger logger = LogManager.GetLogger("AlnovioSync");

        private readonly OIPharmacyConfigDTO _pharConfig;   
        /// <summary>
        /// Built from the same config in the constructor; only GetPatients uses this instance,
        /// while SetDoctor calls a static lookup on the class.
        /// </summary>
        private readonly DispenseIntegrationHelper _dispenseIntegration;

		public ImportFromDispensingHelper(OIPharmacyConfigDTO pharConfig)
		{
            _pharConfig = pharConfig;   
			_dispenseIntegration = new DispenseIntegrationHelper(_pharConfig);
		}

        public DataTable GetPatients(string nhcode, string patName, int rows)
        {
            var dtPatients = _dispenseIntegration.LoadPatients(nhcode, patName, rows);

            foreach (DataRow dr in dtPatients.Rows)
            {
                // DBNull converts to an empty string and ends up as "Unknown"; the prefix test is
                // case-sensitive, so "m" is also "Unknown".
                var ps = Convert.ToString(dr["psex"]).Trim();
                if (ps.StartsWith("M"))
                {
                    dr["psex"] = "Male";
                }
                else if (ps.StartsWith("F"))
                {
                    dr["psex"] = "Female";
                }
                else
                {
                    dr["psex"] = "Unknown";
                }

                // The table must already contain an alreadyImported column, or setting it throws;
                // every row is reset to 0 here.
                dr["alreadyImported"] = 0;
            }
            return dtPatients;
        }

        public static PatientDTO GetPatientDto(DataRow dr, DispensingSystem dispensingSystem)
        {
            var p = new PatientDTO(dr);

            // Must be set before SetDoctor, which copies the patient's DispensingSystem onto the
            // doctor.
            p.DispensingSystem = dispensingSystem;  

            if (!string.IsNullOrEmpty(p.DrCode))
            {
                SetDoctor(p);

            }
            return p;
        }

		public static FredPatDet LoadPatDet(DataRow drPatDet)
		{
			// A null row yields null rather than an empty detail object.
			if (drPatDet != null)
			{
				return new FredPatDet
				{ 
					FredPatientId = Utils.ToI(drPatDet, "PDNUMBER"),
					Active = Utils.ToZ(drPatDet, "PDACTIVE"),
					Heading1 = Utils.ToTimeslot(drPatDet, "PTIMESLOT1"),
					Heading2 = Utils.ToTimeslot(drPatDet, "PTIMESLOT2"),
					Heading3 = Utils.ToTimeslot(drPatDet, "PTIMESLOT3"),
					Heading4 = Utils.ToTimeslot(drPatDet, "PTIMESLOT4"),
					Heading5 = Utils.ToTimeslot(drPatDet, "PTIMESLOT5"),
					Heading6 = Utils.ToTimeslot(drPatDet, "PTIMESLOT6"),
					Heading7 = Utils.ToTimeslot(drPatDet, "PTIMESLOT7"),
					Heading8 = Utils.ToTimeslot(drPatDet, "PTIMESLOT8"),
					Medicare = Utils.ToZ(drPatDet, "PDMEDICARE"),
					RoomNo = Utils.ToZ(drPatDet, "PDROOMNO"),
					DoctorName = Utils.ToZ(drPatDet, "PDDOCTOR"),
                    DoctorPhone = Utils.ToZ(drPatDet, "DOCPHNO"),
					Notes = Utils.ToZ(drPatDet, "PDNOTES"),
					Allergy = Utils.ToZ(drPatDet, "PALLERGY")
				};
			}

			return null;
		}

        public static void LocatePatientPhotoForFredPak(string fredPakPath, PatientDTO p)
        {
            try
            {
                // Looks in a photos folder beside the given folder: for base path D\data and
                // PatNumber 123 this is D\photos\123.jpg.
                var jpgFilePath = string.Format(@"{0}\..\photos\{1}.jpg", fredPakPath, p.PatNumber);
                if(File.Exists(jpgFilePath))
                {
                    using (var photo = Image.FromFile(jpgFilePath))
                    using (var ms = new MemoryStream())
                    {
                        // The image is re-encoded as JPEG before Base64, so Photo holds the
                        // re-saved bytes, not the original file's bytes.
                        photo.Save(ms, ImageFormat.Jpeg);
                        p.Photo = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any load or save failure is only logged; Photo keeps its previous value, as it
                // does when no file exists.
                logger.Error(ex.ToString());
            }
        }

        private static void SetDoctor(PatientDTO p)
        {
            // Group 1 is the text inside DC[...] up to the last closing bracket, so a code such as
            // "DC[ 45 ] note" becomes "45" after Trim.
            var re = new System.Text.RegularExpressions.Regex("^*DC\\[(.*)\\]([\\s\\S]*)$");
            var result = re.Match(p.DrCode);
            if (result != null && result.Groups.Count > 1)
            {
                p.DrCode = result.Groups[1].Value.Trim();
            }

            var doctorRow = DispenseIntegrationHelper.GetPatientDoctor(p.PatNumber, p.DrCode);
            // No matching doctor row leaves p.Doctor untouched.
            if (doctorRow != null)
            {
                var doctor = new DoctorDTO
                    {
                        ExternalCode = Utils.ToZ(doctorRow, "DRCODE"),
                        Lastname = Utils.ToZ(doctorRow, "DRSNAME"),
                        Firstname = Utils.ToZ(doctorRow, "DRFNAME"),
                        Mobile = Utils.ToZ(doctorRow, "DRMOBILE"),
                        Fax = Utils.ToZ(doctorRow, "DRFAXNO"),
                        Phone = Utils.ToZ(doctorRow, "DRPHONENO"),
                        PBSApprovalNumber = Utils.ToZ(doctorRow, "DRPRESCNO"),
                        DispensingSystem = p.DispensingSystem
                    };

                var drState = Utils.ToZ(doctorRow, "DRSTATE");
                // With no state the address has three parts, otherwise four; Trim only strips the
                // ends, so an empty middle field leaves a double space.
                if(string.IsNullOrEmpty(drState))
                {
                    doctor.Address = string.Format("{0} {1} {2}", Utils.ToZ(doctorRow, "DRADDRESS"),
                        Utils.ToZ(doctorRow, "DRSUBURB"),
                        Utils.ToZ(doctorRow, "DRPOSTCODE")).Trim();

                }
                else
                {
                    doctor.Address = string.Format("{0} {1} {2} {3}", Utils.ToZ(doctorRow, "DRADDRESS"),
                        Utils.ToZ(doctorRow, "DRSUBURB"),
                        drState,
                        Utils.ToZ(doctorRow, "DRPOSTCODE")).Trim();
                }


                // When only a first name exists it is moved into Lastname, so a single recorded
                // name always lands in Lastname.
                if (string.IsNullOrEmpty(doctor.Lastname) && !string.IsNullOrEmpty(doctor.Firstname))
			    {
				    doctor.Lastname = doctor.Firstname;
				    doctor.Firstname = string.Empty;
			    }

                p.Doctor =  doctor;

            }

        }

    }
}
