/*
 * Declares mappers that each turn one System.Data DataRow into one model object, with one method
 * for each job, run, measurement or protocol type.
 */
using System.Data;

using MelreTec.Model;

namespace MelreTec.Services
{
    public interface IDataMapper
    {
        MeasurementProcessedData MapMeasurementProcessedData(DataRow dataRow);

        JobRunData MapJobRunData(DataRow dataRow);
        JobRunData MapJobRunDataImportFrommVROCData(DataRow dataRow);
        JobData MapJobData(DataRow dataRow);
        JobRunInfoData MapJobRunInfoData(DataRow dataRow);

        MeasurementProtocolData MapMeasurementProtocolData(DataRow dataRow);
    }
}
