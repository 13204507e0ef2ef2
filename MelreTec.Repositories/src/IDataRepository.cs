/*
 * Declares read access to measurement and job-run data kept in database files, with each call
 * naming the file to read. Results come back as typed model lists or, for raw SQL, as a DataTable.
 */
using System.Collections.Generic;
using System.Data;
using MelreTec.Model;

namespace MelreTec.Repositories
{
    public interface IDataRepository
    {
        DataTable DoSelect(string sql, string filePath);
        void EnsureIndexes(string dbPath);
        List<MeasurementProcessedData> GetMeasurementProcessedData(string filePath);
        List<MeasurementProcessedData> GetMeasurementProcessedDataMultipleFiles(List<string> filePaths);
        List<MeasurementRawData> GetMeasurementRawDataWithIdList(string filePath, string idList);
        List<JobRunData> GetJobRunData(string filePath);
        List<JobRunInfoData> GetJobRunInfoData(string filePath);
        List<MeasurementProtocolData> GetMeasurementProtocolData(string filePath);
    }
}
