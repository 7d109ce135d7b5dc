using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;

using ZalleTor.App.Base.Package.Timing;
using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Core.Packages.Timing
{
  /// <summary>
  /// Slouží pro evidenci časového spouštění balíčků
  /// </summary>
  internal class PackageTimingInfo
  {
    private PackageTimingInfoId id;
    private List<ScheduleDefinition> scheduleList = new List<ScheduleDefinition>();
    /// <summary>
    /// MaxValue means no run is scheduled; PackageTimingJob removes entries that keep this value.
    /// </summary>
    private DateTime nextRunDate = DateTime.MaxValue;

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="id">Identifikátor balíčku</param>
    internal PackageTimingInfo(PackageTimingInfoId id)
    {
      this.id = id;
    }

    /// <summary>
    /// Identifikátor balíčku
    /// </summary>
    internal PackageTimingInfoId Id
    {
      get { return this.id; }
    }

    /// <summary>
    /// List spouštěcích definic
    /// </summary>
    internal List<ScheduleDefinition> ScheduleList
    {
      get { return this.scheduleList; }
    }

    /// <summary>
    /// Datum a čas dalšího spuštění
    /// </summary>
    internal DateTime NextRunDate
    {
      get { return this.nextRunDate; }
      set { this.nextRunDate = value; }
    }

    /// <summary>
    /// Počítá nejbližší čas spuštění
    /// </summary>
    /// <param name="now"></param>
    internal void ComputeNextRunDate(DateTime now)
    {
      DateTime nextRun = DateTime.MaxValue;
      // The nearest time over all definitions wins; an empty list leaves MaxValue.
      foreach (ScheduleDefinition definition in this.scheduleList)
      {
        // The argument is the base time for the search, not necessarily the current time;
        // PackageTimingJob passes the last run plus 1 ms.
        DateTime nextExecutionTime = definition.CalculateNextExecutionTime(now);
        if (nextExecutionTime < nextRun)
        {
          nextRun = nextExecutionTime;
        }
      }
      this.nextRunDate = nextRun;
    }
  }
}
