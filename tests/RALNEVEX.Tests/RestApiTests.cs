using RALNEVEX.RestAPI;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The REST layer against the portal replacement, started as the app starts (its address
    /// from the app's own setting).
    /// </summary>
    public class RestApiTests
    {
        public RestApiTests() => TestPlatform.StartApp();

        static CRACRequest.ForaPremiumV10Request Reading(string serial, int patientId) => new CRACRequest.ForaPremiumV10Request
        {
            SerialNumber = serial,
            PatientID = patientId,
            CaptureDateTime = "2024-03-05 08:30:00",
            Glucose = 105,
            DeviceType = "Glucose Meter",
        };

        [Fact]
        public async Task SOServerAuth_FetchesATokenOnceAndReusesIt_AndWithAWrongKeyEveryCallReturnsNull()
        {
            Assert.True(await Security.SOServerAuth());
            var token = Security.SOAuthJWTToken;
            await Task.Delay(1100); // a new token would carry a later expiry
            Assert.True(await Security.SOServerAuth());
            Assert.Equal(token, Security.SOAuthJWTToken);

            var key = Application.Current.Resources["SOEAppDeveloperKey"];
            TestPlatform.Portal.TokenLifetimeSeconds = 1;
            try
            {
                typeof(Security).GetProperty(nameof(Security.SOAuthJWTToken)).SetValue(null, null); // as at a new start
                Assert.True(await Security.SOServerAuth());
                Application.Current.Resources["SOEAppDeveloperKey"] = "not the key";
                await Task.Delay(1500);
                Assert.False(await Security.SOServerAuth());
                Assert.Null(await CRACMethods.DeviceRequest(new CRACRequest.DeviceRequest { SerialNumber = "1234567890ABCDEF" }, null));
                Assert.Null(await CRACMethods.SubmitForaPremiumV10(Reading("1234567890ABCDEF", 171), Security.SOEURL));
            }
            finally
            {
                Application.Current.Resources["SOEAppDeveloperKey"] = key;
                TestPlatform.Portal.TokenLifetimeSeconds = 0;
            }
            Assert.True(await Security.SOServerAuth());
        }

        [Fact]
        public async Task TryLogin_ReadsWhoSignedInFromTheUserToken()
        {
            Assert.True(await Security.TryLogin("alice", "alice-pass"));
            Assert.True(Security.CurrentUserIsPatient);
            Assert.Equal(171, Security.CurrentPatientID);
            Assert.Equal("Smith, Alice (MC-0171)", Security.CurrentPatientInfoDisplay);

            Assert.True(await Security.TryLogin("nurse", "nurse-pass"));
            Assert.False(Security.CurrentUserIsPatient);
            Assert.Equal("nurse", Security.CurrentUser.Username);
            var sites = await CRACMethods.SiteRequest(Security.CurrentUser);
            Assert.True(sites.IsSuccess);
            Assert.Contains(sites.Sites, s => s.Name == "Main Clinic");

            Assert.False(await Security.TryLogin("nurse", "wrong"));
            Assert.Equal("nurse", Security.CurrentUser.Username);
        }

        [Fact]
        public async Task LogToHome_UsesTheReadingsPatient_OrLooksTheDeviceUpWithTheSystemToken()
        {
            Assert.True(await CRACMethods.LogToHome(Reading("LOG-WITH-PATIENT", 172), "http://x/api/v10/ForaPremiumV10"));
            var log = TestPlatform.Portal.Logs.Last();
            Assert.Equal(("LOG-WITH-PATIENT", 172, -1, "-1"), (log.SerialNumber, log.PatientId, log.SiteId, log.PatientVisibleId));

            Assert.True(await CRACMethods.LogToHome(Reading("1234567890ABCDEF", 0), "http://x/api/v10/ForaPremiumV10"));
            log = TestPlatform.Portal.Logs.Last();
            Assert.Equal(("1234567890ABCDEF", 171, 1, "MC-0171"), (log.SerialNumber, log.PatientId, log.SiteId, log.PatientVisibleId));

            Assert.False(await CRACMethods.LogToHome(Reading("NOT-ASSIGNED-1", 0), "http://x/api/v10/ForaPremiumV10"));

            // the reading's patient is refused: not logged under the device's assignment (171) instead
            var logs = TestPlatform.Portal.Logs.Count;
            Assert.False(await CRACMethods.LogToHome(Reading("1234567890ABCDEF", 9999), "http://x/api/v10/ForaPremiumV10"));
            Assert.Equal(logs, TestPlatform.Portal.Logs.Count);
        }

        [Fact]
        public async Task Submit_ReachesTheServerOnlyAfterItsLogEntryIsAccepted()
        {
            Assert.Null(await CRACMethods.SubmitForaPremiumV10(Reading("NOT-ASSIGNED-2", 0), Security.SOEURL));
            Assert.DoesNotContain(TestPlatform.Portal.Readings, r => r.SerialNumber == "NOT-ASSIGNED-2");

            var response = await CRACMethods.SubmitForaPremiumV10(Reading("NOT-ASSIGNED-2", 171), Security.SOEURL);
            Assert.True(response.IsSuccess);
            var reading = TestPlatform.Portal.Readings.Single(r => r.SerialNumber == "NOT-ASSIGNED-2");
            Assert.Equal(("ForaPremiumV10", 171, "2024-03-05 08:30:00"), (reading.Route, reading.PatientID, reading.CaptureDateTime));
        }

        [Fact]
        public async Task AssignDevice_AssignsAndUnassignsAPatientsDevice()
        {
            Assert.True(await Security.TryLogin("nurse", "nurse-pass"));
            var assigned = await CRACMethods.AssignDeviceRequest(new CRACRequest.AssignDeviceRequest { SerialNumber = "ASSIGN-ME", PatientId = 172 }, Security.CurrentUser);
            Assert.True(assigned.IsSuccess);
            Assert.Equal((172, "Bob", "Jones", "MC-0172"), (assigned.PatientId, assigned.Firstname, assigned.Lastname, assigned.VisibleId));
            var looked = await CRACMethods.DeviceRequest(new CRACRequest.DeviceRequest { SerialNumber = "ASSIGN-ME" }, Security.CurrentUser);
            Assert.Equal(172, looked.PatientId);

            var unassigned = await CRACMethods.AssignDeviceRequest(new CRACRequest.AssignDeviceRequest { SerialNumber = "ASSIGN-ME", PatientId = -1 }, Security.CurrentUser);
            Assert.True(unassigned.IsSuccess);
            Assert.True(unassigned.PatientId <= 0);
            Assert.False(TestPlatform.Portal.Assignments.ContainsKey("ASSIGN-ME"));
        }
    }
}
