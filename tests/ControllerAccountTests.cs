/*
 * Tests sign-in, saved sessions, device limits and announcement tracking through a Controller
 * built over a temporary data folder and the shared panel. Open creates a new Controller each time
 * and points its catalogue at the panel's origin. Opening several Controllers over one root
 * therefore shows what is kept between starts. Notices from every Controller a test opens collect
 * in one list, so a test can assert both that nothing was reported and the exact messages. Dispose
 * deletes the folder and ignores an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarirel.Tests
{
    /// <summary>
    /// Sign-in and server lines through Controller → Api → HttpTransport → the panel stand-in.
    /// </summary>
    [Collection("Panel")]
    public sealed class ControllerAccountTests : IDisposable
    {
        readonly PanelFixture panel;
        readonly string root = Path.Combine(Path.GetTempPath(), "quarirel-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Shared by every Controller a test opens, so notices from a reopened instance append
        /// after earlier ones.
        /// </summary>
        readonly List<string> notices = new List<string>();

        public ControllerAccountTests(PanelFixture panel) { this.panel = panel; }

        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>
        /// A fresh store, log and Controller over the same root, as on a new start of the app.
        /// </summary>
        async Task<Controller> Open()
        {
            var store = new DataStore(root); var log = new EncryptedLog(store);
            var controller = new Controller(store, log, new HttpTransport(), new Core(store, log));
            controller.Notice += notices.Add;
            await controller.Catalog.ChangeSource(panel.Origin + "/", CancellationToken.None);
            return controller;
        }

        [Fact]
        public async Task SignInSavesSessionAndServersAndTheNextStartKeepsThem()
        {
            var controller = await Open(); var committed = 0; controller.LoginCommitted += () => committed++;
            await controller.Update("Owner@Example.com", "Owner#2026");
            Assert.Empty(notices);
            Assert.Equal(1, committed);
            Assert.True(controller.LastAccountSaved);
            Assert.Equal(LoginAccountType.Owner, controller.Session.AccountType);
            Assert.Contains(controller.Nodes, n => n.Protocol == "hy2");
            Assert.Contains(controller.Nodes, n => n.Protocol == "anytls");
            // A fresh sign-in selects the first server in the list.
            Assert.Equal(controller.Nodes[0].Id, controller.Selected.Id);
            // Four lowercase hex digits.
            Assert.Matches("^[0-9a-f]{4}$", controller.DeviceSuffix);

            var again = await Open();
            Assert.Equal("owner@example.com", again.Session.Email);
            Assert.Equal(controller.Nodes.Select(n => n.Id), again.Nodes.Select(n => n.Id));
            // Updating with the saved credentials gives the success notice as the only one so far.
            await again.Update(again.Session.Email, again.Session.Password);
            Assert.Equal(new[] { "节点更新成功" }, notices);
            await again.Logout();
            Assert.Null(again.Session);
            Assert.Empty(again.Nodes);
            // After logout, a further start finds no saved session.
            Assert.Null((await Open()).Session);
        }

        [Fact]
        public async Task FailuresAreNoticedAndARejectedSavedAccountIsRevoked()
        {
            var controller = await Open();
            // A wrong password leaves no session and exactly one notice.
            await controller.Update("owner@example.com", "wrong");
            Assert.Null(controller.Session);
            Assert.Equal("邮箱或者密码错误", notices.Single());

            // An account without a plan signs in with NoPlan set and gets no servers.
            await controller.Update("expired@example.com", "Expired#2026");
            Assert.True(controller.Session.NoPlan);
            Assert.Empty(controller.Nodes);

            // The saved account's password was changed elsewhere: the next update forgets it.
            await controller.Update("expired@example.com", "changed");
            // Forgotten in memory and in the store, so a reopened Controller also starts signed
            // out.
            Assert.Null(controller.Session);
            Assert.Null(controller.Store.LoadSession());
            Assert.Null((await Open()).Session);
        }

        [Fact]
        public async Task ADeviceBeyondThePlanLimitIsRefusedWithItsCode()
        {
            // All three addresses point at the panel, so Api.Login can be called directly without
            // a Controller.
            var config = DomainConfig.Parse(System.Text.Encoding.UTF8.GetBytes("{\"oU\":[\"" + panel.Origin + "\"],\"sU\":\"" + panel.Origin + "\",\"jU\":\"" + panel.Origin + "\"}"));
            ClientFailure refused = null;
            // At most three logins; the loop stops at the first ClientFailure, and any other
            // exception casts to null so the loop goes on.
            for (var device = 0; device < 3 && refused == null; device++)
            {
                // A new random installation id each round makes each login a distinct device of
                // one account.
                var id = DeviceCipher.Encrypt(Guid.NewGuid().ToString("N"));
                var api = new Api(new HttpTransport(), null, null, () => Task.FromResult(new JObject { ["installation_id"] = id }));
                refused = await Record.ExceptionAsync(() => api.Login(config, "owner@example.com", "Owner#2026", CancellationToken.None)) as ClientFailure;
            }
            Assert.Equal("device_limit_exceeded", refused.DeviceCode);
        }

        [Fact]
        public async Task AnnouncementIsUnreadOncePerSource()
        {
            var controller = await Open();
            await controller.Update("owner@example.com", "Owner#2026");
            // With true it is returned only while unread; with false it is returned either way.
            var announcement = controller.Announcement(true);
            Assert.Equal(panel.Origin, (string)announcement["origin"]);
            controller.MarkAnnouncementShown(announcement, controller.Catalog.Source);
            Assert.Null(controller.Announcement(true));
            Assert.NotNull(controller.Announcement(false));
            controller.MarkAnnouncement(announcement, "https://other.example/s.json");
            // A reopened Controller on the panel's source finds it already read, so the earlier
            // mark was saved.
            Assert.Null((await Open()).Announcement(true));
        }
    }
}
