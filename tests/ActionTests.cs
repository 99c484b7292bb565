/*
 * Tests device actions and status checks end to end through the device manager and the host
 * plug-in, and tests the action processor on its own with a plug-in double that records what it
 * runs. The manager tests start actions and then poll with TestSetup.WaitFor until the action log
 * or the device shows the result, because the actions finish on other threads. The processor tests
 * enqueue every item with a priority before calling Start, then check the run order and how
 * failures reach the error handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Tests
{
    /// <summary>Actions and status checks, run by the action processor through the plug-in.</summary>
    [TestFixture]
    public class ActionTests : DeviceManagerTests
    {
        /// <summary>
        /// Finds the id the manager gave to the host device type's action of this name. Single
        /// throws if the type has no action of that name, or more than one.
        /// </summary>
        private int ActionId(string name)
        {
            return TestSetup.HostDeviceType(_manager).Actions.Single(a => a.Name == name).Id;
        }

        /// <summary>
        /// True once the action log holds a completed job with this id for the device. It is meant
        /// to be polled inside WaitFor.
        /// </summary>
        private bool Completed(Guid jobId, int deviceId)
        {
            return _manager.SearchActionLog(new ActionLogSearchCriteria { DeviceId = deviceId, JobStatuses = { JobStatusCode.Completed } })
                .Items.Any(j => j.JobId == jobId);
        }

        [Test]
        public void ActionOnDeviceRunsIsLoggedAndUpdatesItsProperty()
        {
            int id = _manager.AddDevice(TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress()));
            // Touch answers with an updated LastSeen property, so the test can see that the job
            // both ran and wrote its result back to the device.
            Guid jobId = _manager.PerformAction(ActionId("Touch"), new DeviceConfiguration { Id = id, Type = ConfigurationType.Device });

            Assert.IsTrue(TestSetup.WaitFor(() => Completed(jobId, id)), "the job is logged as completed");
            Assert.IsTrue(TestSetup.WaitFor(() => !string.IsNullOrEmpty(_manager.GetDevice(id).Properties.Single(p => p.Name == "LastSeen").Value)));
        }

        [Test]
        public void ActionOnGroupRunsOnEachDevice()
        {
            var group = new DeviceGroup { Name = TestSetup.Unique("group"), DeviceTypeId = TestSetup.HostDeviceType(_manager).Id, ApplicationProfileId = _profile.Id };
            group.Devices = new[] { TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress()), TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress()) };
            int groupId = _manager.AddDeviceGroup(group);

            // A group action is expected to run once on each member, so each device's log should
            // end up with exactly one completed job.
            _manager.PerformAction(ActionId("Touch"), new DeviceConfiguration { Id = groupId, Type = ConfigurationType.Group });

            foreach (var device in _manager.GetDeviceGroup(groupId).Devices)
            {
                Assert.IsTrue(TestSetup.WaitFor(() => _manager.SearchActionLog(new ActionLogSearchCriteria { DeviceId = device.Id, JobStatuses = { JobStatusCode.Completed } }).TotalItems == 1));
            }
        }

        [Test]
        public void ActionWithoutADeviceIsRefused()
        {
            // A configuration with no Id is refused before anything is queued.
            Assert.Throws<ValidationException>(() => _manager.PerformAction(ActionId("Touch"), new DeviceConfiguration { Type = ConfigurationType.Device }));
            int id = _manager.AddDevice(TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress()));
            // Action id -1 belongs to no action of the type, so the service is expected to refuse
            // it.
            Assert.Throws<ServiceException>(() => _manager.PerformAction(-1, new DeviceConfiguration { Id = id, Type = ConfigurationType.Device }), "an action the type lacks");
        }

        [Test]
        public void ResumeRequeuesAQueuedJobAndLogsOneItCannot()
        {
            var device = _manager.GetDevice(_manager.AddDevice(TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress())));
            var repository = new SqlRepository();
            // This job points at action id -1, which cannot be resolved, so it can never run
            // again. It is dated a minute earlier than the queued job.
            var lost = new Job { JobId = Guid.NewGuid(), DeviceId = device.Id, ActionId = -1, ActionName = "Gone", Status = JobStatusCode.Queued, Created = DateTime.Now.AddMinutes(-1) };
            var queued = new Job { JobId = Guid.NewGuid(), DeviceId = device.Id, ActionId = ActionId("Touch"), ActionName = "Touch", Status = JobStatusCode.Queued, Created = DateTime.Now };
            repository.AddJob(lost);
            repository.AddJob(queued);
            // The same file AppLog writes by default, in the application's base directory.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceManagement.log");
            Func<int> failures = () => Regex.Matches(File.ReadAllText(log), "One or more action queue tasks failed").Count;
            // A baseline count, so that failures logged by earlier runs don't satisfy the check
            // below.
            int before = failures();
            try
            {
                new ActionQueueSupport().Resume();
                Assert.IsTrue(TestSetup.WaitFor(() => Completed(queued.JobId, device.Id)), "the queued job runs again");
                Assert.IsTrue(TestSetup.WaitFor(() => failures() > before), "the job that cannot run again is logged");
            }
            finally
            {
                // Only the unrunnable job is removed here, since it would otherwise stay in the
                // job store.
                repository.DeleteJob(lost);
            }
        }

        [Test]
        public void StatusIsWorkingFirstThenTheCheckedStatusFromTheCache()
        {
            int id = _manager.AddDevice(TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress()));
            var device = _manager.GetDevice(id);

            // The first request is expected to answer "Working..." straight away and start the
            // check. Later requests should return the checked status from the cache.
            var first = _manager.GetDeviceStatus(device);
            Assert.IsFalse(first.Success);
            Assert.AreEqual("Working...", first.Message);

            Assert.IsTrue(TestSetup.WaitFor(() => _manager.GetDeviceStatus(device).Success));
            var checkedStatus = _manager.GetDeviceStatus(device);
            Assert.AreEqual(0, checkedStatus.Code);
            // The assertion message treats a leading "[" as a sign that the text did not come from
            // the plug-in's resources.
            StringAssert.DoesNotStartWith("[", checkedStatus.Message, "the message comes from the plug-in's resources");
        }

        /// <summary>A plug-in double that records the order it is asked to run actions in.</summary>
        private class RecordingPlugin : DeviceType, IPlugin
        {
            /// <summary>
            /// Added to under a lock, because the processor calls PerformAction on its own threads
            /// while the test thread reads the list.
            /// </summary>
            public readonly List<string> Ran = new List<string>();
            public System.Resources.ResourceManager Resources { get { return null; } }
            public void PerformAction(IActionContext context)
            {
                // A "fail" action throws before it is recorded, so it never appears in Ran.
                if (context.Action.Name == "fail")
                {
                    throw new InvalidOperationException("device refused");
                }
                lock (Ran)
                {
                    Ran.Add(context.Action.Name);
                }
            }
            public void Dispose() { }
        }

        /// <summary>
        /// DeviceTypeId 42 matches the Id the tests give RecordingPlugin, so the processor routes
        /// each item to the double. Each status update is collected under a lock.
        /// </summary>
        private static ActionQueueStart Start(string name, List<IActionContext> statuses)
        {
            return new ActionQueueStart
            {
                Action = new DeviceAction { Name = name },
                Device = new Device { DeviceTypeId = 42 },
                StatusUpdateCallback = c => { lock (statuses) { statuses.Add(c); } }
            };
        }

        [Test]
        public void ProcessorRunsLowerPriorityNumbersFirst()
        {
            var plugin = new RecordingPlugin { Id = 42 };
            var processor = new ActionProcessor();
            processor.Initialize(new List<IDeviceType> { plugin }, e => { });
            var statuses = new List<IActionContext>();
            // Priorities 2, 1 and 2 are all enqueued before Start, so the order cannot depend on
            // which item arrives first. The expected run order is priority 1 first, then the two
            // priority-2 items in the order they were enqueued.
            processor.Enqueue(2, Start("second", statuses));
            processor.Enqueue(1, Start("first", statuses));
            processor.Enqueue(2, Start("third", statuses));
            processor.Start();

            // WaitFor returns only once all three items have run, so the order check below sees
            // the full list.
            Assert.IsTrue(TestSetup.WaitFor(() => plugin.Ran.Count == 3));
            CollectionAssert.AreEqual(new[] { "first", "second", "third" }, plugin.Ran);
            processor.Stop();
        }

        [Test]
        public void ProcessorHandsAFailedActionToTheErrorHandler()
        {
            var plugin = new RecordingPlugin { Id = 42 };
            var processor = new ActionProcessor();
            var errors = new List<IActionProcessorException>();
            processor.Initialize(new List<IDeviceType> { plugin }, e => { lock (errors) { errors.Add(e); } });
            var statuses = new List<IActionContext>();
            // Both items have the same priority, so "after" runs behind the failed "fail" item.
            processor.Enqueue(1, Start("fail", statuses));
            processor.Enqueue(1, Start("after", statuses));
            processor.Start();

            // A count of 1 means "after" ran, showing that processing goes on past a failed
            // action.
            Assert.IsTrue(TestSetup.WaitFor(() => plugin.Ran.Count == 1));
            // The processor is stopped before the error list is read.
            processor.Stop();
            Assert.AreEqual(1, errors.Count);
            // The failed action's context carries the processor's exception return code.
            Assert.AreEqual(ActionProcessor.ExceptionReturnCode, errors[0].ActionContext.ReturnCode);
            // The plug-in's exception reaches the handler as the inner exception of the processor
            // exception.
            Assert.AreEqual("device refused", ((Exception)errors[0]).InnerException.Message);
            // A failed action must not be reported as completed through the status callback.
            Assert.IsFalse(statuses.Any(c => c.JobStatus == JobStatusCode.Completed && c.Action.Name == "fail"));
        }
    }
}
