/*
 * Describes a packing job with its patient and dates. An error variant copies a job and adds an
 * error message.
 */
using System;

namespace ObvoVo.Models
{
    public class AlpacaJob
    {
        public string Id { get; set; }
        public string JobNumber { get; set; }
        public DateTime PackStartDate { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool IsSuccess { get; set; }
    }

    public class AlpacaJobErrorModel : AlpacaJob
    {
        /// <summary>
        /// Copies every field from job, including IsSuccess as it stands. A null job throws
        /// NullReferenceException, and an omitted message leaves MessageError empty rather than
        /// null.
        /// </summary>
        public AlpacaJobErrorModel(AlpacaJob job, string messageError = "")
        {
            Id = job.Id;
            JobNumber = job.JobNumber;
            PackStartDate = job.PackStartDate;
            PatientFirstName = job.PatientFirstName;
            PatientLastName = job.PatientLastName;
            CreatedDate = job.CreatedDate;
            IsSuccess = job.IsSuccess;

            MessageError = messageError;
        }

        public string MessageError { get; set; }
    }
}
