/*
 * Quartz job that reads the CameraScheduler and the MethodInfo that CameraScheduler put in the job
 * data, calls the method on that instance and then completes synchronously.
 */
using MediaStreamProcessor;
using Quartz;
using System.Reflection;
using System.Threading.Tasks;

namespace IpCameraViewer.Tools
{
    public class JobExecutor : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            JobDataMap dataMap = context.MergedJobDataMap;
            var instance = (CameraScheduler)dataMap[Constants.SchedulerJobParamSchedulerInstanceName];
            var method = (MethodInfo)dataMap[Constants.SchedulerJobParamMethodStartOrStopName];
            // An exception thrown by an event handler arrives wrapped in a
            // TargetInvocationException and propagates to Quartz.
            method.Invoke(instance, null);
            return Task.CompletedTask;
        }
    }
}
