/*
 * Drives CameraScheduler's start and stop through a real in-memory Quartz scheduler. For each
 * method, one immediate JobExecutor job is scheduled. Its job data holds the scheduler instance
 * and the method's MethodInfo under the keys CameraScheduler uses. The test then waits for the
 * TimeToStartRecord and TimeToEndRecord events it expects those calls to raise. The jobs run on
 * Quartz's own threads, so the waits have timeouts instead of direct checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading;
using IpCameraViewer.Tools;
using MediaStreamProcessor;
using Quartz;
using Quartz.Impl;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class SchedulerJobTests
    {
        /// <summary>
        /// The job data as CameraScheduler builds it; the instance is made without GetInstance, which
        /// reads the camera from the config file through MediaUtils (WPF, not loaded under Mono).
        /// </summary>
        [Fact]
        public void JobExecutorFiresTheSchedulersStartAndStop()
        {
            // NonPublic reaches the constructor that takes only the id. The argument must be a
            // long, 7L, for that constructor to be found.
            var cameraScheduler = (CameraScheduler)Activator.CreateInstance(typeof(CameraScheduler),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { 7L }, null);
            var started = new ManualResetEventSlim();
            var ended = new ManualResetEventSlim();
            cameraScheduler.TimeToStartRecord += (s, e) => started.Set();
            cameraScheduler.TimeToEndRecord += (s, e) => ended.Set();

            // A named instance gives this test its own scheduler, and .Result blocks until the
            // asynchronous factory call is done.
            IScheduler scheduler = new StdSchedulerFactory(new NameValueCollection { { "quartz.scheduler.instanceName", "JobExecutorTest" } }).GetScheduler().Result;
            scheduler.Start().Wait();
            try
            {
                // method.Method is the MethodInfo behind each delegate, and JobExecutor receives
                // it through the job data.
                foreach (var method in new Action[] { cameraScheduler.FireStart, cameraScheduler.FireStop })
                {
                    IDictionary<string, object> data = new Dictionary<string, object>
                    {
                        { Constants.SchedulerJobParamSchedulerInstanceName, cameraScheduler },
                        { Constants.SchedulerJobParamMethodStartOrStopName, method.Method }
                    };
                    // Adding the method name keeps the two job keys apart, because Quartz refuses
                    // a second job with the same key.
                    IJobDetail job = JobBuilder.Create<JobExecutor>().WithIdentity(Constants.SchedulerStartJobName + method.Method.Name).UsingJobData(new JobDataMap(data)).Build();
                    // A trigger with StartNow and no schedule fires only once.
                    scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow().Build()).Wait();
                }

                Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
                Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Shutdown sits in finally, so the scheduler's threads stop even when an assertion
                // fails.
                scheduler.Shutdown().Wait();
            }
        }
    }
}
