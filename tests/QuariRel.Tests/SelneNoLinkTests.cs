/*
 * Runs SelneNoApi against a real SelneNo server from SelneNoFixture. Each test creates its own
 * server and client, so no ports, folders or sessions are shared. The tests follow the paths the
 * agent uses: signing in with branch selection, listing devices, polling for a job and reporting
 * its result. They also cover how each failure becomes an ApiException, through its Status,
 * Message and AuthLost values.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Link;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>SelneNoApi against the SelneNo stand-in: sign-in, devices, poll and the errors the windows show.</summary>
    public class SelneNoLinkTests
    {
        private const string Host = "demo.selneno.example";

        [Fact]
        public async Task Two_branch_user_chooses_a_branch_then_sees_its_devices()
        {
            using var server = new SelneNoFixture();
            using var api = new SelneNoApi(server.BaseUrl, "test");
            // With no branch id, a user with two branches gets the branch list back. No session
            // exists yet, so HasSession is false.
            var first = await api.LoginAsync(Host, "mudur@demo", "mudur123", null, CancellationToken.None);
            Assert.True(first.RequiresBranchSelection);
            Assert.False(api.HasSession);
            Assert.Equal(new[] { "Merkez Şube", "Kadıköy Şube" }, first.Branches.Select(b => b.Name));

            // Repeating the login with the second branch's id completes it. Devices then lists
            // only that branch's serials.
            var chosen = await api.LoginAsync(Host, "mudur@demo", "mudur123", first.Branches[1].Id, CancellationToken.None);
            Assert.Equal("Kadıköy Şube", chosen.BranchName);
            var devices = await api.DevicesAsync(CancellationToken.None);
            Assert.Equal(new[] { "JI20000002", "JI20000003" }, devices.Select(d => d.Serial));
            Assert.Equal("usb", devices[1].Connection);
            Assert.False(api.Technician);
        }

        [Fact]
        public async Task Wrong_password_unreachable_server_and_unknown_path_each_give_their_message()
        {
            using var server = new SelneNoFixture();
            using var api = new SelneNoApi(server.BaseUrl, "test");
            // A wrong password comes back as status 401, with a message in the text the windows
            // show.
            var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(Host, "kasa@demo", "yanlis", null, CancellationToken.None));
            Assert.Equal(401, wrong.Status);
            Assert.Contains("şifre", wrong.Message);

            // Adding "v9" to the base URL sends requests to a path the server does not know. The
            // server answers 404, and that is not reported as a lost session.
            using var other = new SelneNoApi(server.BaseUrl + "v9", "test");
            var refused = await Assert.ThrowsAsync<ApiException>(() => other.LoginAsync(Host, "kasa@demo", "kasa123", null, CancellationToken.None));
            Assert.Equal(404, refused.Status);
            Assert.False(refused.AuthLost);

            // Once the server is stopped, no HTTP reply arrives. Status 0 marks that case, and the
            // message says the server cannot be reached.
            server.Server.Stop();
            var down = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(Host, "kasa@demo", "kasa123", null, CancellationToken.None));
            Assert.Equal(0, down.Status);
            Assert.Contains("ulaşılamıyor", down.Message);
        }

        [Fact]
        public async Task Poll_hands_a_job_once_to_the_branch_device_and_a_lost_session_is_reported_as_such()
        {
            using var server = new SelneNoFixture();
            using var api = new SelneNoApi(server.BaseUrl, "test");
            await api.LoginAsync(Host, "kasa@demo", "kasa123", null, CancellationToken.None);
            // The job file names JI20000001, the device of the signed-in branch, and is written
            // after login.
            server.PutJob("001", "{\"jobId\":\"j-1\",\"serial\":\"JI20000001\",\"items\":[]}");

            // JI20000002 belongs to the other branch, so the poll is refused.
            var foreign = await api.PollAsync(new JObject { ["serial"] = "JI20000002" }, CancellationToken.None);
            Assert.False(foreign.Allowed);
            var reply = await api.PollAsync(new JObject { ["serial"] = "JI20000001" }, CancellationToken.None);
            Assert.True(reply.Allowed);
            Assert.Equal("j-1", JObject.Parse(reply.JobJson).Value<string>("jobId"));
            // An allowed poll carries the job, the device's port and the config values along with
            // it.
            Assert.Equal(7500, reply.Device.Port);
            Assert.Equal(30, reply.Config.Value<int>("busyRetrySeconds"));
            // A third poll for the same device gets no job, because a job is handed out only once.
            Assert.Null((await api.PollAsync(new JObject { ["serial"] = "JI20000001" }, CancellationToken.None)).JobJson);

            // Reporting writes the result into the result folder as a file named after its job id.
            await api.ReportAsync(new Core.Fiscal.JobResult { JobId = "j-1", FNo = 4 }, "JI20000001", CancellationToken.None);
            Assert.Equal(4, JObject.Parse(File.ReadAllText(Path.Combine(server.ResultFolder, "j-1.json"))).Value<int>("fNo"));

            // After the restart the server has forgotten the client's session. The next poll gets
            // a 401, which is flagged as AuthLost.
            server.Restart();
            var lost = await Assert.ThrowsAsync<ApiException>(() => api.PollAsync(new JObject(), CancellationToken.None));
            Assert.Equal(401, lost.Status);
            Assert.True(lost.AuthLost);
        }
    }
}
