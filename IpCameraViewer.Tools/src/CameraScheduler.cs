/*
 * Turns a camera's weekly recording schedule into Quartz cron jobs that raise start and stop
 * events, keeping one scheduler object per camera id in a static registry. GetInstance creates an
 * instance or refreshes an existing one; either way updateJobList reads the camera's properties,
 * deletes the camera's job group through RemoveJobs and then registers one start job and one stop
 * job for each schedule entry. Each job carries this instance and the MethodInfo of FireStart or
 * FireStop in its data map. JobExecutor invokes that method when the trigger fires, so event
 * handlers run on a Quartz worker thread, not the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;
using Quartz.Impl;
using MediaStreamProcessor;
using Monitoring;

namespace IpCameraViewer.Tools
{
    public class CameraScheduler
    {
        /// <summary>
        /// Entries are only ever added here, so an instance stays alive and keeps its jobs for the
        /// life of the process.
        /// </summary>
        private static IDictionary<long, CameraScheduler> dictInstances = new Dictionary<long, CameraScheduler>();
        private long cameraId;

        public event EventHandler TimeToStartRecord;
        public event EventHandler TimeToEndRecord;

        public long CameraId
        {
            get { return cameraId; }
        }

        private CameraScheduler(long cameraId)
        {
            this.cameraId = cameraId;
        }

        /// <summary>
        /// Every call for a known id rebuilds that camera's jobs, so calling it again after the
        /// camera's settings change reapplies the schedule.
        /// </summary>
        public static CameraScheduler GetInstance(long cameraId)
        {
            CameraScheduler instance = null;
            if (dictInstances.ContainsKey(cameraId))
            {
                instance = dictInstances[cameraId];
                instance.updateJobList();
            }
            else
            {
                instance = new CameraScheduler(cameraId);
                dictInstances.Add(cameraId, instance);
                instance.initializeInstance();
            }
            return instance;
        }

        private void initializeInstance()
        {
            updateJobList();
        }

        private void updateJobList()
        {
            try
            {
                CameraProperties props = CameraProperties.GetInstance(cameraId, true);
                // Runs before the camera and schedule checks so that a missing or disabled camera,
                // or a cleared schedule, also has its old jobs removed.
                RemoveJobs();

                if (props == null || !props.IsEnabled) return;

                if (!props.IsRecordingScheduleSet) return;

                IScheduler sched = StdSchedulerFactory.GetDefaultScheduler().Result;

                var schedule = props.RecordingSchedule;
                // The shared default scheduler is started only when there is at least one entry to
                // run.
                if (schedule != null && schedule.Count > 0)
                {
                    if (!sched.IsStarted)
                        sched.Start().Wait();
                }

                foreach (var item in schedule)
                {
                    // Example: camera 5, Monday (DayOfWeek 1) from 08:30 gives "5_1_30600000". Two
                    // entries with the same day and start time get the same names, so the second
                    // ScheduleJob throws, the catch below logs it and the remaining entries are
                    // not scheduled.
                    string triggerName = cameraId + "_" + ((int)item.DayOfWeek).ToString() + "_" + item.TimeFrom.TotalMilliseconds.ToString();
                    // One group per camera, which is exactly what RemoveJobs deletes.
                    string groupName = Constants.SchedulerJobGroupName + cameraId.ToString();
                    string jobNameStart = Constants.SchedulerStartJobName + triggerName;
                    string jobNameEnd = Constants.SchedulerEndJobName + triggerName;

                    // Start recording

                    IDictionary<string, object> dictStart = new Dictionary<string, object>();
                    // The job holds a live object reference and a MethodInfo, not serializable
                    // data.
                    dictStart.Add(Constants.SchedulerJobParamSchedulerInstanceName, this);
                    dictStart.Add(Constants.SchedulerJobParamMethodStartOrStopName, new Action(FireStart).Method);
                    JobDataMap jobDataStart = new JobDataMap(dictStart);

                    IJobDetail jobStart = JobBuilder.Create<JobExecutor>().WithIdentity(jobNameStart, groupName).UsingJobData(jobDataStart).Build();
                    // Fires at second 0 of TimeFrom's hour and minute on that weekday; any seconds
                    // in TimeFrom are ignored.
                    ITrigger triggerStart = TriggerBuilder.Create()
                        .WithIdentity(Constants.SchedulerJobTriggerPrefixName + triggerName, groupName)
                        .StartNow()
                        .WithSchedule(CronScheduleBuilder.AtHourAndMinuteOnGivenDaysOfWeek(item.TimeFrom.Hours,
                            item.TimeFrom.Minutes, item.DayOfWeek))
                        .Build();
                    sched.ScheduleJob(jobStart, triggerStart).Wait();

                    // Stop recording

                    IDictionary<string, object> dictStop = new Dictionary<string, object>();
                    dictStop.Add(Constants.SchedulerJobParamSchedulerInstanceName, this);
                    dictStop.Add(Constants.SchedulerJobParamMethodStartOrStopName, new Action(FireStop).Method);
                    JobDataMap jobDataStop = new JobDataMap(dictStop);

                    IJobDetail jobEnd = JobBuilder.Create<JobExecutor>().WithIdentity(jobNameEnd, groupName).UsingJobData(jobDataStop).Build();
                    // A raw cron string of the form "sec min hour ? * day". Quartz numbers
                    // weekdays 1 for Sunday to 7 for Saturday, while .NET DayOfWeek starts at 0
                    // for Sunday, hence the +1. Example: TimeTo 17:45:00 on Friday (5) gives "0 45
                    // 17 ? * 6".
                    ITrigger triggerEnd = TriggerBuilder.Create()
                        .WithIdentity(Constants.SchedulerJobTriggerPrefixName + "_Stop_" + triggerName, groupName)
                        .StartNow()
                        .WithCronSchedule(item.TimeTo.Seconds.ToString() + " " +
                                          item.TimeTo.Minutes.ToString() + " " +
                                          item.TimeTo.Hours.ToString() + " " +
                                          "? * " + ((int)item.DayOfWeek + 1).ToString())
                        .Build();
                    sched.ScheduleJob(jobEnd, triggerEnd).Wait();

                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Contains no await, so despite async void it runs synchronously to the end, blocking on
        /// .Result and Wait(). When called from updateJobList, the old jobs are therefore gone
        /// before new ones with the same names are added.
        /// </summary>
        public async void RemoveJobs()
        {
            try
            {
                IScheduler sched = StdSchedulerFactory.GetDefaultScheduler().Result;
                string groupName = Constants.SchedulerJobGroupName + cameraId.ToString();
                // Only job keys in this camera's group are matched; deleting a job in Quartz also
                // removes its triggers.
                var jobKeys = sched.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.GroupEquals(groupName)).Result;
                foreach (var item in jobKeys)
                {
                    sched.DeleteJob(item).Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Recording counts as allowed whenever no schedule applies: an unknown camera, the
        /// schedule flag off, or a null or empty list. Only otherwise are the entries checked by
        /// MediaUtils.
        /// </summary>
        public static bool IsDateTimeAllowed(long cameraId, DateTime dateTime)
        {
            CameraProperties props = CameraProperties.GetInstance(cameraId, true);
            if (props == null || !props.IsRecordingScheduleSet || props.RecordingSchedule == null || props.RecordingSchedule.Count <= 0) return true;
            return MediaUtils.IsDateTimeAllowed(props.RecordingSchedule, dateTime);
        }

        /// <summary>
        /// Reached through the MethodInfo stored in the job data, so it runs on the Quartz thread
        /// that fired the trigger.
        /// </summary>
        public void FireStart()
        {
            // Trigger here
            TimeToStartRecord?.Invoke(this, EventArgs.Empty);           
        }

        public void FireStop()
        {
            // Trigger here
            TimeToEndRecord?.Invoke(this, EventArgs.Empty);
        }

    }
}
