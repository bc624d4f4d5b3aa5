/*
 * Reads per-share SMB server read and write byte rates from a WMI performance class and returns
 * one sample per share. Each row is disposed once its values are read. A negative counter fails
 * the whole list with SMB_COUNTER_INVALID instead of skipping the row. WMI errors that the
 * security gateway classes as unavailable give an Unavailable result, and other WMI errors become
 * SMB_COUNTER_FAILED. Conversion errors, such as a missing counter, become SMB_COUNTER_INVALID.
 */
using System;
using System.Collections.Generic;
using System.Management;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    public sealed class WindowsPerformanceGateway : IPerformanceGateway
    {
        private const string QueryText = "SELECT Name, ReadBytesPersec, WriteBytesPersec FROM Win32_PerfFormattedData_SmbServer_SMBServerShares";

        public CollectorResult<IList<SharePerformanceSample>> List()
        {
            try
            {
                List<SharePerformanceSample> samples = new List<SharePerformanceSample>();
                // Connects explicitly before the search, using the factory's five-second timeout.
                ManagementScope scope = ManagementQueryFactory.CreateScope(@"\\.\ROOT\CIMV2");
                scope.Connect();
                using (ManagementObjectSearcher searcher = ManagementQueryFactory.CreateSearcher(scope, QueryText))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject row in results)
                    {
                        using (row)
                        {
                            ManagementRowReader reader = new ManagementRowReader(row);
                            long read = reader.Int64("ReadBytesPersec");
                            long write = reader.Int64("WriteBytesPersec");
                            if (read < 0 || write < 0)
                            {
                                return CollectorResult<IList<SharePerformanceSample>>.Failure("SMB_COUNTER_INVALID", "SMB 性能计数器返回负数。");
                            }
                            samples.Add(new SharePerformanceSample
                            {
                                ShareName = reader.String("Name"),
                                CollectedAt = DateTime.Now,
                                ReadBytesPerSecond = read,
                                WriteBytesPerSecond = write
                            });
                        }
                    }
                }
                return CollectorResult<IList<SharePerformanceSample>>.Success(samples);
            }
            catch (ManagementException exception)
            {
                // The decision whether this WMI error means the counter class is missing, rather
                // than a failure, is left to WindowsSmbSecurityGateway.IsUnavailable.
                if (WindowsSmbSecurityGateway.IsUnavailable(exception))
                {
                    return CollectorResult<IList<SharePerformanceSample>>.Unavailable("SMB_COUNTER_UNAVAILABLE");
                }
                return CollectorResult<IList<SharePerformanceSample>>.Failure("SMB_COUNTER_FAILED", "读取 SMB 性能计数器失败：" + exception.Message);
            }
            catch (Exception exception)
            {
                return CollectorResult<IList<SharePerformanceSample>>.Failure("SMB_COUNTER_INVALID", "SMB 性能计数器数据无效：" + exception.Message);
            }
        }
    }
}
