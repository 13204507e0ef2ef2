/*
 * Carries file paths, processed rows, and a list of job-run info lists; IsMicroViscPro is
 * nullable, so it has an unset state besides true and false.
 */
using System.Collections.Generic;
using MelreTec.Model;

namespace MelreTec.Events
{
    public class LoadDatabaseEvent
    {
        public string[] FilePaths { get; set; }
        public List<MeasurementProcessedData> ProcessedData { get; set; }
        public List<List<JobRunInfoData>> JobRunInfoDataPerFile { get; set; }
        public bool? IsMicroViscPro { get; set; }
    }
}
