/*
 * End-to-end tests of the mod's cloud features against a separately started cloud service process:
 * pairing, profile sync conflicts, statistics resets, lobby listing and join requests, pack and
 * template downloads, map overviews, match records, update and asset-pack checks, and the access
 * list's lock decisions. CloudReplacement is a class fixture shared by every test of
 * CloudSyncTests: it starts the service on a free loopback port with a temporary data folder,
 * waits for it to answer, and gives raw HTTP helpers through which a test plays the website or
 * another device. Each test points the mod's service URL at that process, then drives host frames
 * through Pump until an asynchronous cloud result shows up or the time limit fails the test.
 * Dispose unpairs, applies a public list and restores the previous URL. AccessListTests.Apply is
 * shared by both classes and installs a list with a newer version number.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using MelonLoader.Utils;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// The cloud replacement (stubs/CloudService) on a free port with a temporary data folder, for the
/// tests of this file. Its certificate comes from stubs/CloudService/make-cert.sh.
/// </summary>
public sealed class CloudReplacement : IDisposable
{
    public string Url { get; }
    /// <summary>
    /// A new GUID names the folder, so no two fixtures share service data. Tests drop packs, base
    /// packs, templates and releases here for the service to read, and Dispose deletes it.
    /// </summary>
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "dalvoro-cloud-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The dotnet process running the service; Dispose kills it together with its child processes.
    /// </summary>
    readonly Process _process;
    /// <summary>
    /// Each request made through Send gives up after ten seconds.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public CloudReplacement()
    {
        // Port 0 lets the system choose a free loopback port; the listener is stopped at once so
        // that the service process can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "https://127.0.0.1:" + port;
        // The trailing slash is trimmed before each step, because GetDirectoryName of a path
        // ending in a separator returns that same folder and the loop would never climb. It stops
        // at the first folder that holds DalvoRo.sln.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "DalvoRo.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
        string service = Path.Combine(repo, "stubs", "CloudService");
        // Takes the first CloudService.dll found anywhere under bin, whatever build configuration
        // produced it; First throws when no build exists.
        string dll = Directory.GetFiles(Path.Combine(service, "bin"), "CloudService.dll", SearchOption.AllDirectories).First();
        // The data folder exists before the service starts with it.
        Directory.CreateDirectory(Data);
        // Runs the service through dotnet, giving it the port, the data folder and the PFX
        // certificate kept under the service's .cert folder.
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--port", port.ToString(), "--data", Data, "--cert", Path.Combine(service, ".cert", "cloud-service.pfx") },
            RedirectStandardOutput = true, RedirectStandardError = true,
        });
        // Polls every 100 ms. A reply that is not a JSON object comes back as null and just loops
        // again; only a JSON object ends the wait.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            // The exception filter swallows a connection error only while the 20 seconds last and
            // the process is still running; once either fails, the HttpRequestException reaches
            // the test and fails the fixture.
            try { if (Get("/api/galribex/milsim/statistics/state") != null) return; }
            catch (HttpRequestException) when (DateTime.UtcNow < until && !_process.HasExited) { }
        }
    }

    public JsonNode Get(string path, string token = null) => Send(HttpMethod.Get, path, null, token);

    /// <summary>
    /// Blocking helper through which tests act as the website or as another device. A
    /// Dictionary&lt;string,string&gt; body goes as a form post, like the website's pairing form;
    /// any other non-null body goes as JSON.
    /// </summary>
    public JsonNode Send(HttpMethod method, string path, object body, string token = null)
    {
        using var request = new HttpRequestMessage(method, Url + path);
        // The token is a device token from pairing, sent as a Bearer header.
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        if (body is Dictionary<string, string> form) request.Content = new FormUrlEncodedContent(form);
        else if (body != null) request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = _http.Send(request);
        string text = response.Content.ReadAsStringAsync().Result;
        // The reply is parsed only for a success status whose text begins with '{'. For example, a
        // 200 reply of [1,2] or a 404 carrying a JSON error both give null.
        return response.IsSuccessStatusCode && text.StartsWith('{') ? JsonNode.Parse(text) : null;
    }

    /// <summary>Another game of an account, paired straight through the API.</summary>
    public string PairDevice(string deviceId, string account)
    {
        // The device flow in three calls: the device asks for a code, the website form approves
        // that code for the account, and the device trades its id and the code for its token.
        string code = Send(HttpMethod.Post, "/api/galribex/milsim/pairing/start", new { deviceId })["pairingCode"].GetValue<string>();
        // The website form's reply is not read.
        Send(HttpMethod.Post, "/milsim/pair", new Dictionary<string, string> { ["code"] = code, ["account"] = account });
        return Send(HttpMethod.Post, "/api/galribex/milsim/pairing/complete", new { deviceId, pairingCode = code })["deviceToken"].GetValue<string>();
    }

    /// <summary>A lobby hosted by another game (a listening port its code names), listed on the website.</summary>
    public TcpListener OtherLobby(string serverName)
    {
        // The listener's port doubles as the lobby's join code, so a test can compare the code the
        // mod joins with this port.
        var lobby = new TcpListener(IPAddress.Loopback, 0);
        lobby.Start();
        string code = ((IPEndPoint)lobby.LocalEndpoint).Port.ToString();
        // The heartbeat is signed with a token from pairing a device named after the code. A port
        // of 40123, for example, gives device other-40123 and account host-40123, so every other
        // lobby has its own device and account.
        Send(HttpMethod.Post, "/api/galribex/milsim/server/heartbeat", new { deviceId = "other-" + code, serverName, hostName = "Host", levelName = "Arena", playerCount = 3, gameStatus = "lobby", joinCode = code, factions = new[] { "Blue" } },
            PairDevice("other-" + code, "host-" + code));
        return lobby;
    }

    public void Dispose()
    {
        // An InvalidOperationException from Kill or WaitForExit is ignored, so disposal still goes
        // on to free the handle and delete the folder.
        try { _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        // A file still held open keeps the folder in place rather than failing the run.
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>
/// The host collection runs its tests one after another, never in parallel, because they share the
/// in-process host and the modules' static state.
/// </summary>
[Collection("host")]
public sealed class CloudSyncTests : IClassFixture<CloudReplacement>, IDisposable
{
    readonly CloudReplacement _cloud;
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the URL from before the
    /// change; Dispose puts it back.
    /// </summary>
    readonly string _previousUrl = GalriBexCloudSyncModule.ServiceUrl;

    public CloudSyncTests(HostFixture host, CloudReplacement cloud)
    {
        _cloud = cloud;
        HostFixture.BeginBehindTheLock();
        // The mod is pointed at this fixture's service before any frame of the test runs.
        GalriBexCloudSyncModule.ServiceUrl = cloud.Url;
        // One frame runs after the URL change and before the test body starts.
        Host.Program.RunFrames(1);
    }

    public void Dispose()
    {
        // Every test ends unpaired, so the next Pair starts again from a fresh code.
        if (GalriBexCloudSyncModule.IsPaired) GalriBexCloudSyncModule.Unpair();
        // A public list with no entries undoes the developer entry set by Pair and the private
        // stage set by the lock-panel test.
        AccessListTests.Apply("public");
        GalriBexCloudSyncModule.ServiceUrl = _previousUrl;
        Host.Program.RunFrames(2);
    }

    /// <summary>Runs frames in real time until the condition holds (the cloud calls finish on later frames).</summary>
    static void Pump(Func<bool> done, double seconds = 10)
    {
        // The condition is checked before each frame, so one that already holds runs no frames.
        // Otherwise each round runs one frame and sleeps 10 ms; with the default 10 seconds that
        // is at most about 1000 rounds, fewer when frames are slow.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(10))
        {
            // The failure message shows the pairing status, the lock state and its decision code,
            // and whether personal profile sync is on, to tell which step stalled.
            Assert.True(DateTime.UtcNow < until, "timed out: " + GalriBexCloudSyncModule.GetLaunchPairingStatus() + " locked=" + DalvoRo.Modules.Admin.AccessControlModule.LocalBlocked + " " + DalvoRo.Modules.Admin.AccessControlModule.LocalDecisionCode + " personal=" + MilsimLoadouts.UsesPersonalProfileSync);
            Host.Program.RunFrames(1);
        }
    }

    /// <summary>The player's pairing: the code is shown, a person approves it on the website's pairing page.</summary>
    string Pair(string account = "player")
    {
        // A paired device needs a signed account lease, which the replacement (a licence server)
        // refuses; the test's own list names the signed-in player a developer instead.
        AccessListTests.Apply("public", developer: Steamworks.SteamSignIn.Id);
        // Waits for any earlier cloud call to finish before asking for a pairing code.
        Pump(() => !GalriBexCloudSyncModule.IsBusy);
        GalriBexCloudSyncModule.BeginPairing();
        // The code arrives on a later frame; a non-empty code means the service issued one.
        Pump(() => GalriBexCloudSyncModule.PairingCode.Length > 0);
        // The player sees the code in the status line.
        Assert.Contains(GalriBexCloudSyncModule.PairingCode, GalriBexCloudSyncModule.GetStatusLine());
        // The test approves the code as the website form would, for the given account name.
        _cloud.Send(HttpMethod.Post, "/milsim/pair", new Dictionary<string, string> { ["code"] = GalriBexCloudSyncModule.PairingCode, ["account"] = account });
        GalriBexCloudSyncModule.CheckPairing();
        Pump(() => GalriBexCloudSyncModule.IsPaired);
        // Callers use the token for their own API calls made as this device.
        return GalriBexCloudSyncModule.DeviceToken;
    }

    /// <summary>
    /// Reads the whole preferences file; the tests search its text for the token or for the account
    /// name.
    /// </summary>
    static string Prefs() => File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.json"));

    [Fact]
    public void PairingSavesTheTokenAndAccountAndUnpairingForgetsThem()
    {
        string token = Pair("alice");
        Assert.Equal("alice", GalriBexCloudSyncModule.AccountName);
        // The token is in the file straight after pairing, so pairing itself writes the
        // preferences.
        Assert.Contains(token, Prefs());

        GalriBexCloudSyncModule.Unpair();
        Assert.False(GalriBexCloudSyncModule.IsPaired);
        // After Unpair the token text is gone from the file.
        Assert.DoesNotContain(token, Prefs());
    }

    [Fact]
    public void TheLockPanelLinksToTheServicesPairingPageWithTheCode()
    {
        // Under the private stage, a player with no whitelist entry is locked
        // (ACCESS_PRIVATE_NOT_WHITELISTED in the access tests below), so the lock panel is shown.
        AccessListTests.Apply("private");
        Pump(() => !GalriBexCloudSyncModule.IsBusy);
        GalriBexCloudSyncModule.BeginPairing();
        Pump(() => GalriBexCloudSyncModule.PairingCode.Length > 0);
        // Sixty frames pass before the panel's texts are read.
        Host.Program.RunFrames(60);
        string link = "Open " + _cloud.Url + "/milsim/pair?code=" + GalriBexCloudSyncModule.PairingCode + " on your phone";
        string[] shown = UiTests.Texts("GalriBexBlacklistScreen");
        GalriBexCloudSyncModule.Unpair();
        Assert.Contains(shown, t => t.Contains(link));
    }

    /// <summary>
    /// Preset names of the local snapshot, in snapshot order, so two lists can be compared element
    /// by element.
    /// </summary>
    static List<string> LocalPresets() => MilsimLoadouts.ExportCloudSnapshot().Presets.Select(p => p.Name).ToList();

    /// <summary>Another device of the account saves a profile whose only preset is named "Website Pick".</summary>
    void WebsiteSaves(string token)
    {
        // The current revision is read first and sent back with the PUT as expectedRevision.
        var remote = _cloud.Get("/api/galribex/milsim/profile/sync", token);
        // A JSON round trip of the local snapshot gives an editable node tree in the exact shape
        // the profile carries.
        var loadouts = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(MilsimLoadouts.ExportCloudSnapshot()));
        var presets = loadouts["presets"].AsArray();
        while (presets.Count > 1) presets.RemoveAt(1);
        presets[0]["name"] = "Website Pick";
        var profile = new JsonObject { ["schemaVersion"] = 3, ["profileKind"] = "milsim-loadouts", ["exportedAtUtc"] = DateTime.UtcNow.ToString("O"), ["modVersion"] = "", ["loadouts"] = loadouts };
        // Each save carries a new mutation id; a null reply fails the assert.
        Assert.NotNull(_cloud.Send(HttpMethod.Put, "/api/galribex/milsim/profile/sync", new { profile, expectedRevision = remote["revision"].GetValue<long>(), mutationId = Guid.NewGuid().ToString("N") }, token));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LocalEditsMeetingAWebsiteCopyKeepBothAndTheChosenOneWins(bool useLocal)
    {
        string packs = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim", "Packs");
        // The test edits a copy of the base pack saved as "Personal" and made active; the finally
        // block switches back and removes the copy. The out messages become the failure texts.
        Assert.True(MilsimLoadouts.SaveDownloadedPack("Personal", File.ReadAllText(Path.Combine(packs, "system-galribex-base.json")), out string saved), saved);
        Assert.True(MilsimLoadouts.SetActivePack("Personal", out string selected), selected);
        try
        {
            // Local preset names before pairing, to compare with what a local win pushes.
            var local = LocalPresets();
            string token = Pair();
            WebsiteSaves(token);
            var conflicts = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "ProfileConflicts");
            // The conflicts folder may not exist yet, which counts as zero files.
            int before = Directory.Exists(conflicts) ? Directory.GetFiles(conflicts).Length : 0;

            // A local edit is pushed after the debounce; with no base revision read yet the push
            // pulls first, and the edited local copy meets the website's.
            MilsimLoadouts.SaveFactionRegistry();
            Pump(() => GalriBexCloudSyncModule.HasProfileConflict);
            // The two newest files, sorted by name. For a pair named abc, "abc.local.json" sorts
            // before "abc.server.json", so written[0] is the local copy and written[1] the server
            // copy.
            var written = Directory.GetFiles(conflicts).OrderBy(File.GetLastWriteTimeUtc).TakeLast(2).Select(Path.GetFileName).Order().ToList();
            Assert.Equal(before + 2, Directory.GetFiles(conflicts).Length);
            // Both files of the conflict share one base name.
            Assert.Equal(written[0].Replace(".local.json", ".server.json"), written[1]);

            // True keeps the local copy, false takes the website's.
            GalriBexCloudSyncModule.ResolveProfileConflict(useLocal);
            Pump(() => !GalriBexCloudSyncModule.IsBusy);
            if (!useLocal)
            {
                // Taking the website's copy brings its single renamed preset into the local
                // presets.
                Assert.Contains("Website Pick", LocalPresets());
                return;
            }
            var pushed = _cloud.Get("/api/galribex/milsim/profile/sync", token)["profile"]["loadouts"]["presets"].AsArray();
            // Keeping the local copy pushes the local preset names, in the same order.
            Assert.Equal(local, pushed.Select(p => p["name"].GetValue<string>()));

            // A later change on the website is pulled and applied.
            WebsiteSaves(token);
            // A later website save is fetched by an explicit pull, not by a conflict.
            GalriBexCloudSyncModule.PullLoadouts(false);
            Pump(() => LocalPresets().Contains("Website Pick"));
        }
        finally
        {
            // Restores the base pack as active before removing the copy; the outcomes are ignored,
            // so cleanup never hides the test's own failure.
            MilsimLoadouts.SetActivePack("system-galribex-base", out _);
            MilsimLoadouts.RemoveDownloadedPack("Personal", out _);
        }
    }

    [Fact]
    public void AWebsiteStatisticsResetClearsLocalCountersAndMatchesAndTheNewTotalsAreUploaded()
    {
        // The admin reset returns the new statistics epoch the service now holds.
        int epoch = _cloud.Send(HttpMethod.Post, "/admin/statistics/reset", new { })["statisticsEpoch"].GetValue<int>();
        // A match folder from earlier play; after the reset, the whole Matches folder is expected
        // to be gone.
        var leftover = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Matches", "20260101-000000-abcdef");
        Directory.CreateDirectory(leftover);
        File.WriteAllText(Path.Combine(leftover, "match.json"), "{}");

        Pair();
        // Pairing lets the mod read the service's epoch; the wait ends once the local epoch equals
        // it.
        Pump(() => GameplayStatisticsModule.StatisticsEpoch == epoch);
        Assert.False(Directory.Exists(Path.GetDirectoryName(leftover)));
        // A zero sum is taken as all three counters cleared.
        Assert.Equal(0, GameplayStatisticsModule.ShotsFired + GameplayStatisticsModule.Deaths + GameplayStatisticsModule.Kills);

        JsonNode uploaded = null;
        // Polls the website's view of the player's statistics until an upload exists; the
        // assignment inside the lambda keeps the last reply for the asserts.
        Pump(() => (uploaded = _cloud.Get("/website/statistics/player")) != null);
        Assert.Equal(epoch, uploaded["statisticsEpoch"].GetValue<int>());
        // The uploaded revision is the one the module now holds locally.
        Assert.Equal(GameplayStatisticsModule.Revision, uploaded["revision"].GetValue<int>());
    }

    /// <summary>
    /// A lobby's join code is its port as text, the same rule OtherLobby uses.
    /// </summary>
    static string Code(TcpListener lobby) => ((IPEndPoint)lobby.LocalEndpoint).Port.ToString();

    [Fact]
    public void AHostedLobbyIsListedByHeartbeatAndDelistedWhenLeftAndAListedServerIsJoinedByCode()
    {
        Pair();
        // The host's "host 0" line opens a lobby; its join code is then read from the loopback
        // lobby.
        Host.Program.Run("host 0");
        string code = LabFusion.Network.LoopbackLobby.Code;
        // The heartbeat puts the hosted lobby on the service's server list.
        Pump(() => _cloud.Get("/api/galribex/milsim/servers")["servers"].AsArray().Any(s => s["joinCode"].GetValue<string>() == code));
        GalriBexCloudSyncModule.RequestServerList();
        // The mod's own server list shows the lobby with its level name.
        Pump(() => GalriBexCloudSyncModule.ServerListing.Any(s => s.JoinCode == code && s.LevelName == "Test Range"));

        LabFusion.Network.LoopbackLobby.Leave();
        // After leaving, the lobby drops off the service's list.
        Pump(() => !_cloud.Get("/api/galribex/milsim/servers")["servers"].AsArray().Any(s => s["joinCode"].GetValue<string>() == code));

        // The Disposer leaves whatever lobby the test joined and closes the other one, even when
        // an assert fails.
        using var other = new Disposer(_cloud.OtherLobby("Other lobby"));
        GalriBexCloudSyncModule.RequestServerList();
        Pump(() => GalriBexCloudSyncModule.ServerListing.Any(s => s.ServerName == "Other lobby"));
        Assert.True(GalriBexCloudSyncModule.JoinListedServer(GalriBexCloudSyncModule.ServerListing.First(s => s.ServerName == "Other lobby"), out string joined), joined);
        // Joining the listed entry uses its code, which is the other listener's port.
        Assert.Equal(Code(other.Lobby), LabFusion.Network.LoopbackLobby.Code);
    }

    [Theory]
    [InlineData(true, "accepted")]
    [InlineData(false, "declined")]
    public void AWebsiteJoinRequestIsClaimedThenAcceptedOrDismissed(bool accept, string resolution)
    {
        Pair();
        using var other = new Disposer(_cloud.OtherLobby("Requested lobby"));
        // "player" is the account Pair approves by default, so the request goes to this device.
        long id = _cloud.Send(HttpMethod.Post, "/website/join_request", new { account = "player", joinCode = Code(other.Lobby) })["requestId"].GetValue<long>();
        // The request reaches the mod through later calls, so the wait is allowed 20 seconds
        // rather than 10.
        Pump(() => GalriBexCloudSyncModule.HasPendingJoin, 20);
        Assert.Equal("Requested lobby", GalriBexCloudSyncModule.PendingJoinServerName);

        if (accept) Assert.True(GalriBexCloudSyncModule.AcceptPendingJoin(out _));
        else GalriBexCloudSyncModule.DismissPendingJoin();
        // The ?. covers a reply with no resolution yet; the wait ends once the recorded resolution
        // is the expected one.
        Pump(() => _cloud.Get("/website/join_request/" + id)["resolution"]?.GetValue<string>() == resolution);
        // Only an accepted request counts as dispatched.
        Assert.Equal(accept, _cloud.Get("/website/join_request/" + id)["dispatched"].GetValue<bool>());
        // Accepting joins the other lobby's code; dismissing leaves no lobby, whose code is empty.
        Assert.Equal(accept ? Code(other.Lobby) : "", LabFusion.Network.LoopbackLobby.Code);
    }

    [Fact]
    public void WebsitePacksTheBasePackAndCloudMatchTemplatesAreFetchedAndSaved()
    {
        string packs = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim", "Packs");
        string loadouts = File.ReadAllText(Path.Combine(packs, "system-galribex-base.json"));
        Directory.CreateDirectory(Path.Combine(_cloud.Data, "packs"));
        // A website pack named "Desert Pack" that carries the base pack's loadouts.
        File.WriteAllText(Path.Combine(_cloud.Data, "packs", "desert.json"), "{\"displayName\":\"Desert Pack\",\"loadouts\":" + loadouts + "}");
        // The base pack on the service, at revision 5, with the same loadouts.
        File.WriteAllText(Path.Combine(_cloud.Data, "base-pack.json"), "{\"packId\":7,\"slug\":\"galribex-base\",\"revision\":5,\"loadouts\":" + loadouts + "}");
        // One match template, Night Raid, set in the Test Range scene.
        File.WriteAllText(Path.Combine(_cloud.Data, "games.json"), "{\"version\":1,\"templates\":[{\"name\":\"Night Raid\",\"scene\":\"Test Range\"}]}");
        try
        {
            Pair();
            GalriBexCloudSyncModule.RequestPackList();
            // The first website pack is expected to be saved as website-1.json; the wait also
            // needs the pack work to have finished.
            Pump(() => File.Exists(Path.Combine(packs, "website-1.json")) && !GalriBexCloudSyncModule.IsPackBusy);
            Assert.Equal("Desert Pack", GalriBexCloudSyncModule.PackListing.Single().DisplayName);
            // The base pack's meta file records the service's revision 5.
            Assert.Contains("\"revision\": 5", File.ReadAllText(Path.Combine(packs, "system-galribex-base.meta.json")));
            // A cloud template is stored under its name with the prefix "Cloud - ".
            Pump(() => MilsimModule.GetMatchTemplateSummaries().Any(t => t.Name == "Cloud - Night Raid"));
        }
        finally
        {
            MilsimLoadouts.RemoveDownloadedPack("website-1", out _);
            MilsimModule.DeleteMatchTemplate("Cloud - Night Raid", out _);
        }
    }

    /// <summary>Lays ground and two walls on it through the start's lines.</summary>
    static void LayWalls(string floor) { foreach (var line in new[] { floor, "box Wall_East 10 3 10 2 6 20", "box Wall_West -15 2 -5 2 4 16" }) Host.Program.Run(line); }

    /// <summary>
    /// Destroy takes effect at the end of the next frame, since Time.AdvanceFrame runs the pending
    /// destroys.
    /// </summary>
    static void ClearWalls() { foreach (var name in new[] { "Floor", "Wall_East", "Wall_West" }) UnityEngine.Object.Destroy(UnityEngine.GameObject.Find(name)); }

    [Fact]
    public void TheLoadedLevelIsCapturedAndItsDiscoveryAndOverviewUploaded()
    {
        LayWalls("floor 0 100");
        try
        {
            var package = RefreshWebsiteMap();
            // The map id of the host's test level.
            Assert.Equal("Host.TestRange", package["mapId"].GetValue<string>());
            // Upload is checked through the service's map list: the map must be there with an
            // overview.
            Pump(() => _cloud.Get("/website/maps")["maps"].AsArray().Any(m => m["mapId"].GetValue<string>() == "Host.TestRange" && m["hasOverview"].GetValue<bool>()));
        }
        finally { ClearWalls(); }
    }

    [Fact]
    public void TheOverviewFramesTheBuildingsBeyondTheLevelsWalls()
    {
        foreach (var line in new[] { "floor 0 400", "box Level/WallNorth 0 5 120 200 10 4", "box Level/BuildingA -100 15 -60 40 30 30",
            "box Level/BuildingB 110 4 -110 20 8 50", "box Level/WallWest -150 2.5 20 4 5 120", "box Level/BuildingC 60 10 20 20 20 20" })
            Host.Program.Run(line);
        try
        {
            var package = RefreshWebsiteMap();
            var bounds = package["boundsWorld"];
            // Read as centre and size, the boxes give these extents: WallWest at x -150, 4 wide,
            // reaches -152; BuildingB at x 110, 20 wide, reaches 120; BuildingB at z -110, 50
            // deep, reaches -135; WallNorth at z 120, 4 deep, reaches 122. The 400-wide floor does
            // not set the asserted bounds.
            Assert.Equal("-152 120 -135 122", string.Join(" ", new[] { "minX", "maxX", "minZ", "maxZ" }.Select(k => Math.Round(bounds[k].GetValue<float>()))));
            // The scale is the padded frame's, the one the image shows.
            Assert.Equal(0, package["diagnostics"]["retryCount"].GetValue<int>());
            // World units per pixel is the inverse of the transform's y scale, equal to five
            // decimal places.
            Assert.Equal(1f / package["coordinateTransform"]["scale"]["y"].GetValue<float>(), package["worldUnitsPerPixel"].GetValue<float>(), 5);
        }
        finally { foreach (var name in new[] { "Floor", "Level" }) UnityEngine.Object.Destroy(UnityEngine.GameObject.Find(name)); }
    }

    [Fact]
    public void ADarkOverviewIsCapturedAgainAtHalfSizeAndThePackageGivesThatImagesScale()
    {
        // A lone 40 by 40 pad, for which the first overview is expected to come out dark.
        Host.Program.Run("box Level/LevelPad 0 0.5 0 40 1 40");
        try
        {
            var package = RefreshWebsiteMap();
            // One retry, and the image is 1024 pixels wide.
            Assert.Equal((1, 1024), (package["diagnostics"]["retryCount"].GetValue<int>(), package["overviewImage"]["width"].GetValue<int>()));
            Assert.Equal(1f / package["coordinateTransform"]["scale"]["y"].GetValue<float>(), package["worldUnitsPerPixel"].GetValue<float>(), 5);
        }
        finally { UnityEngine.Object.Destroy(UnityEngine.GameObject.Find("Level")); }
    }

    /// <summary>Pairs, presses MAP > Refresh Website Map and reads the overview package it captured.</summary>
    JsonNode RefreshWebsiteMap()
    {
        Pair();
        // The website's "Refresh Website Map" waits for the upload that pairing queued.
        string result = "";
        // The refresh is tried every round while its result still says "in progress"; the wait
        // ends once it starts or fails for another reason.
        Pump(() => GalriBexCloudSyncModule.RefreshCurrentMap(out result) || !result.Contains("in progress"));
        // The newest package folder, by last write time, holds this refresh's capture.
        var folder = Directory.GetDirectories(Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim", "MapPackages")).OrderBy(Directory.GetLastWriteTimeUtc).Last();
        // The refresh's result text becomes the failure message.
        Assert.True(File.Exists(Path.Combine(folder, "overview.png")), result);
        return JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "package.json")));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 1)]
    [InlineData(3, 4)]
    [InlineData(5, 16)]
    [InlineData(9, 30)]
    public void MapUploadFailuresBackOffDoublingUpToHalfAnHour(int failures, double minutes)
    {
        // The wait doubles with each failure from one minute and stops at thirty: 0 or 1 failure
        // gives 1, 3 gives 4, 5 gives 16, and 9 would give 256 but is held at 30.
        Assert.Equal(minutes, GalriBexCloudSyncModule.MapDiscoveryBackoffMinutes(failures));
    }

    [Fact]
    public void AMatchOnGroundWithWallsIsRecordedWithItsMapAutosavedEndedAndUploadedAndALeftoverIsClosedAsAbandoned()
    {
        string token = Pair();
        // Statistics go to this service only once the module has switched to its URL.
        Pump(() => GameplayStatisticsModule.StatisticsService == _cloud.Url);
        MilsimModule.LeaveTeam(out _);
        LayWalls("floor");
        // Starting the session opens a match record with a new id.
        Assert.True(MilsimModule.SetSessionActive(true, out string started), started);
        string id = MatchRecordModule.CurrentMatchId, matches = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Matches");
        string record = Path.Combine(matches, id, "match.json"), autosave;
        try
        {
            // 90 × 25 = 2250 frames, which is 25 seconds of game time at the default 1/90 s step.
            Host.Program.RunFrames(90 * 25);
            Pump(() => File.Exists(record));
            autosave = File.ReadAllText(record);
            // The autosave marks the record as still in progress.
            Assert.Contains("\"outcome\":\"in_progress\"", autosave);
        }
        finally
        {
            // The session is stopped in finally, so no match stays open after a failed assert.
            Assert.True(MilsimModule.SetSessionActive(false, out string stopped), stopped);
            ClearWalls();
        }
        // Ending the session writes a final outcome and the match map, then uploads, leaving the
        // .cloud-record-uploaded marker.
        Assert.DoesNotContain("in_progress", File.ReadAllText(record));
        Assert.True(File.Exists(Path.Combine(matches, id, "map.png")));
        Pump(() => File.Exists(Path.Combine(matches, id, ".cloud-record-uploaded")));

        // A record a crash left in progress is closed as abandoned at the next start and uploaded.
        string leftover = MatchRecordModule.NewMatchId();
        Directory.CreateDirectory(Path.Combine(matches, leftover));
        // A copy of the autosave under a new id, like a record a crash left behind.
        File.WriteAllText(Path.Combine(matches, leftover, "match.json"), autosave);
        // Running Init again acts as the next start.
        MatchRecordModule.Init();
        Assert.Contains("\"outcome\":\"abandoned\"", File.ReadAllText(Path.Combine(matches, leftover, "match.json")));
        Pump(() => File.Exists(Path.Combine(matches, leftover, ".cloud-record-uploaded")));
        // The service's match inventory, up to 200 items, as seen by this device.
        var items = _cloud.Get("/api/galribex/milsim/matches/inventory?limit=200", token)["items"].AsArray();
        var item = items.Single(i => i["matchId"].GetValue<string>() == id);
        // The ended match is finished and has its map; the abandoned one counts as finished too.
        Assert.True(item["isFinished"].GetValue<bool>() && item["hasMap"].GetValue<bool>(), item.ToJsonString());
        Assert.True(items.Single(i => i["matchId"].GetValue<string>() == leftover)["isFinished"].GetValue<bool>());
    }

    [Fact]
    public void BuildsRetiredOrLeftStagedByTheLastLaunchAreSweptAtTheNextStart()
    {
        string updates = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Updates");
        Directory.CreateDirectory(updates);
        // A retired build, a staged build and a partial download of one, each named by the
        // updater's pattern.
        foreach (var name in new[] { "GarsaNor.dll.1.0.1.20260101000000.old", "GarsaNor.dll.1.0.2.staged", "GarsaNor.dll.1.0.2.staged.part" })
            File.WriteAllText(Path.Combine(updates, name), "x");
        ModAutoUpdateModule.Init();
        // Init leaves the updates folder with no files.
        Assert.Empty(Directory.GetFiles(updates));
    }

    [Fact]
    public void AnUpdateWhoseHashDiffersFromTheManifestIsRefusedAndNotStaged()
    {
        // The release folder on the service, and the path of the mod assembly now loaded.
        string release = Path.Combine(_cloud.Data, "release"), live = typeof(Core).Assembly.Location;
        Directory.CreateDirectory(release);
        File.WriteAllBytes(Path.Combine(release, "GarsaNor.dll"), new byte[200_000]);
        // The manifest offers version 99.0.0 with a dllSha256 the published file's hash is
        // expected not to match.
        File.WriteAllText(Path.Combine(release, "release.json"), "{\"version\":\"99.0.0\",\"channel\":\"public\",\"dll\":\"GarsaNor.dll\",\"dllSha256\":\"" + new string('0', 64) + "\"}");
        // The live assembly's size is recorded to show it was not replaced.
        long liveSize = new FileInfo(live).Length;
        try
        {
            ModAutoUpdateModule.RequestManualCheck();
            // The manual check is expected to end with a checksum mismatch in the status line.
            Pump(() => ModAutoUpdateModule.StatusLine.Contains("checksum mismatch"));
            Assert.False(ModAutoUpdateModule.UpdateReady);
            // No .staged file is left in the updates folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Updates"), "*.staged"));
            Assert.Equal(liveSize, new FileInfo(live).Length);
        }
        finally { File.Delete(Path.Combine(release, "release.json")); }
    }

    /// <summary>The mod's embedded handheld asset list (the flag pallet's files and their digest).</summary>
    static System.Text.Json.JsonDocument HandheldList() => System.Text.Json.JsonDocument.Parse(typeof(Core).Assembly.GetManifestResourceStream("DalvoRo.Resources.handheld-assets.json"));

    /// <summary>
    /// An asset pack: a flagpole bundle and the handheld files, with its assets.json manifest. The
    /// handheld files are the embedded list's blank placeholders, or another build's file.
    /// </summary>
    internal static byte[] AssetPack(bool embedded)
    {
        // Lowercase hex SHA-256, the form both manifests use.
        static string Sha(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();
        var handheld = new Dictionary<string, byte[]>();
        using (var list = HandheldList())
            foreach (var file in list.RootElement.GetProperty("files").EnumerateArray())
                handheld[file.GetProperty("path").GetString()] = new byte[file.GetProperty("bytes").GetInt32()];
        // The other build has a single 4-byte flags.bundle instead.
        if (!embedded) handheld = new() { ["flags.bundle"] = new byte[] { 4, 5, 6, 7 } };
        // The handheld digest hashes one "path:hash" line per file, joined by newlines in
        // dictionary order; a single file "a" gives the text "a:" followed by its hash.
        string handheldDigest = Sha(Encoding.UTF8.GetBytes(string.Join("\n", handheld.Select(f => f.Key + ":" + Sha(f.Value)))));
        // Handheld files go under content/GalriBex.HandheldFlags/ in the archive.
        var files = handheld.ToDictionary(f => "content/GalriBex.HandheldFlags/" + f.Key, f => f.Value);
        files["userdata/galribex_flagpole.bundle"] = new byte[3];
        // The manifest lists every file with its size and hash, plus the handheld digest.
        var manifest = new { schema = 1, version = "1.0.0", minimumModVersion = "1.0.0", handheldDigest, files = files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Sha(f.Value) }) };
        using var buffer = new MemoryStream();
        // leaveOpen is true, so the buffer is still usable after the archive is disposed, which is
        // when its directory is written.
        using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using (var w = zip.CreateEntry("assets.json").Open()) System.Text.Json.JsonSerializer.Serialize(w, manifest);
            foreach (var f in files) using (var w = zip.CreateEntry(f.Key).Open()) w.Write(f.Value);
        }
        return buffer.ToArray();
    }

    /// <summary>The cloud's release of an asset pack built for the given handheld digest.</summary>
    static void Publish(string release, byte[] pack, string digest)
    {
        File.WriteAllBytes(Path.Combine(release, "assets.zip"), pack);
        // An assets-channel release naming the zip, its version and minimum mod version, and the
        // handheld digest it was built for.
        File.WriteAllText(Path.Combine(release, "release.json"), "{\"version\":\"0.0.0\",\"channel\":\"assets\",\"assets\":\"assets.zip\",\"assetsVersion\":\"1.0.0\",\"assetsMinModVersion\":\"1.0.0\",\"assetsHandheldDigest\":\"" + digest + "\"}");
    }

    /// <summary>
    /// A start missing the handheld flag assets checks for them at once and stages the released
    /// pack; the next start installs it, and the flag page's check of it at that start passes.
    /// </summary>
    [Fact]
    public void AStartMissingTheHandheldAssetsDownloadsThePackAndTheNextStartInstallsIt()
    {
        // The child hosts use a separate root folder, so their user data stays apart from this
        // process's.
        string root = Path.Combine(Path.GetTempPath(), "dalvoro-assets-" + Guid.NewGuid().ToString("N")), release = Path.Combine(_cloud.Data, "release"), digest;
        string cache = Path.Combine(root, "UserData", "GalriBex", "AssetDownloads");
        using (var list = HandheldList()) digest = list.RootElement.GetProperty("assetDigest").GetString();
        Directory.CreateDirectory(release);
        Publish(release, AssetPack(true), digest);
        // The child hosts read the service URL from the preferences in that root.
        Host.Program.SetPreference(root, "GalriBex_CloudSync", "ServiceUrl", _cloud.Url);
        // Each child start waits and then quits.
        File.WriteAllLines(Path.Combine(root, "script.txt"), new[] { "wait 8", "quit" });
        string Start()
        {
            // Host.dll runs as a separate process with the root, 10 frames and the script.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--root", root, "--frames", "10", "--script", Path.Combine(root, "script.txt") })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            // Standard error is drained too, so a full pipe cannot stall the child.
            process.StandardError.ReadToEndAsync();
            // A start that runs past 60 seconds is killed and fails the test.
            if (!process.WaitForExit(60000)) { process.Kill(true); Assert.Fail("the start did not end in time"); }
            return output.Result;
        }
        try
        {
            // The first start finds the flag assets missing and stages the released pack as
            // pending.json.
            Assert.Contains("Flag asset verification failed", Start());
            Assert.True(File.Exists(Path.Combine(cache, "pending.json")));
            // The second start installs it, and the flag check no longer fails.
            string next = Start();
            Assert.Contains("ASSET_INSTALL_COMPLETE", next);
            Assert.DoesNotContain("Flag asset verification failed", next);
            Assert.True(File.Exists(Path.Combine(cache, "installed.json")));
        }
        finally
        {
            File.Delete(Path.Combine(release, "release.json"));
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// A release naming the embedded handheld digest: its pack is downloaded and, when built for the
    /// embedded list, staged and installed through staging at the next start, after which the
    /// required assets verify; a pack built for other handheld files is refused.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnAssetPackIsDownloadedAndInstalledAtTheNextStartOnlyWhenBuiltForTheEmbeddedHandheldList(bool embedded)
    {
        string release = Path.Combine(_cloud.Data, "release"), user = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex"), cache = Path.Combine(user, "AssetDownloads");
        string pallet = Path.Combine(GalriBexAssetModule.ContentModsDirectory, MilsimHandheldFlags.Pallet), digest;
        using (var list = HandheldList()) digest = list.RootElement.GetProperty("assetDigest").GetString();
        Directory.CreateDirectory(release);
        byte[] pack = AssetPack(embedded);
        // The failure record is expected to name this hash; the cached download is named after it
        // as hash.zip.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pack)).ToLowerInvariant();
        // An earlier failure would otherwise meet the wait's condition at once.
        File.Delete(Path.Combine(cache, "failure.json"));
        Publish(release, pack, digest);
        try
        {
            // An automatic check still running when the player asks puts the asked one off; the player asks again.
            static bool Ask() { GalriBexAssetModule.RequestCheck(); return false; }
            // Ask re-requests a check and returns false, so Pump keeps waiting; the || asks only
            // when the condition does not yet hold.
            if (!embedded)
            {
                Pump(() => File.Exists(Path.Combine(cache, "failure.json")) && File.ReadAllText(Path.Combine(cache, "failure.json")).Contains(hash) || Ask());
                Assert.Contains("invalid_package", File.ReadAllText(Path.Combine(cache, "failure.json")));
                // A refused pack is not staged and asks for no restart.
                Assert.False(File.Exists(Path.Combine(cache, "pending.json")));
                Assert.False(GalriBexAssetModule.RestartRequired);
                return;
            }
            Pump(() => GalriBexAssetModule.RestartRequired || Ask());
            Assert.Contains("restart", GalriBexAssetModule.StatusLine);
            Assert.True(File.Exists(Path.Combine(cache, "pending.json")));

            // The next start installs the staged pack before the game loads content.
            GalriBexAssetModule.Init();
            Assert.Equal("GalriBex assets ready (1.0.0)", GalriBexAssetModule.StatusLine);
            Assert.True(File.Exists(Path.Combine(cache, "installed.json")));
            Assert.False(File.Exists(Path.Combine(cache, "pending.json")));
            // No install journal is left anywhere under the user folder.
            Assert.Empty(Directory.GetFiles(user, "install-journal.json", SearchOption.AllDirectories));
            // RequiredPresent is private, so it is called through reflection.
            Assert.True((bool)typeof(GalriBexAssetModule).GetMethod("RequiredPresent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null));
            // Verifying the installed pallet against the embedded list gives back the embedded
            // digest.
            Assert.Equal(digest, HandheldAssetVerifier.Verify(pallet, typeof(Core).Assembly.GetManifestResourceStream("DalvoRo.Resources.handheld-assets.json")));
        }
        finally
        {
            File.Delete(Path.Combine(release, "release.json"));
            foreach (string name in new[] { "failure.json", "pending.json", "installed.json", hash + ".zip" }) File.Delete(Path.Combine(cache, name));
            foreach (string installed in new[] { pallet, Path.Combine(user, "Assets") }) if (Directory.Exists(installed)) Directory.Delete(installed, true);
            // A start begins with no restart pending.
            typeof(GalriBexAssetModule).GetProperty("RestartRequired", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        }
    }

    [Fact]
    public void ADeviceRevokedOnTheWebsiteIsUnpairedAtItsNextCall()
    {
        Pair("revoked");
        _cloud.Send(HttpMethod.Post, "/website/devices/revoke", new { account = "revoked" });
        // Any call with the revoked token, here the pack list, leads to unpairing.
        GalriBexCloudSyncModule.RequestPackList(false);
        Pump(() => !GalriBexCloudSyncModule.IsPaired);
        Assert.Contains("pair this device again", GalriBexCloudSyncModule.GetLaunchPairingStatus());
        // Unpairing also drops the account name from the preferences file.
        Assert.DoesNotContain("revoked", File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.json")));
    }

    [Theory]
    [InlineData(401, "AUTH_TOKEN_INVALID", true)]
    [InlineData(401, "AUTH_TOKEN_MISSING", false)]
    [InlineData(403, "DEVICE_REVOKED", true)]
    [InlineData(403, "ACCESS_REFUSED", false)]
    [InlineData(500, "", false)]
    public void OnlyARejectedOrRevokedTokenClearsThePairing(int status, string code, bool clears)
    {
        // A 401 clears only for an invalid token and a 403 only for a revoked device; a missing
        // token, a refused request or a server error keeps the pairing.
        Assert.Equal(clears, CloudErrorPolicy.ClearsPairing(status, code));
    }

    [Theory]
    [InlineData(false, false, false, true, false, false, false)]
    [InlineData(true, false, false, false, false, false, true)]
    [InlineData(true, true, false, false, false, false, false)]
    [InlineData(true, true, true, false, false, false, true)]
    [InlineData(true, true, false, true, true, false, true)]
    [InlineData(true, false, false, false, true, true, false)]
    public void AMatchRecordIsSentWhenUnsentChangedOrFinishingAnUnfinishedWebsiteCopy(bool hasRecord, bool marker, bool changed, bool finished, bool remoteKnown, bool remoteFinished, bool sent)
    {
        // Row by row: no record is not sent; a record with no marker is sent; a marked, unchanged,
        // unfinished one is not; a changed one is; a finished one whose website copy is known
        // unfinished is; an unfinished one whose website copy is finished is not.
        Assert.Equal(sent, MatchUploadPolicy.NeedsRecord(hasRecord, marker, changed, finished, remoteKnown, remoteFinished));
    }

    /// <summary>Closes the other lobby and leaves whatever lobby the test joined.</summary>
    sealed class Disposer(TcpListener lobby) : IDisposable
    {
        public TcpListener Lobby => lobby;
        /// <summary>
        /// Leaves any joined lobby, closes the listener, then runs two frames.
        /// </summary>
        public void Dispose() { LabFusion.Network.LoopbackLobby.Leave(); lobby.Stop(); Host.Program.RunFrames(2); }
    }
}

/// <summary>Behind the lock, in the test's own call: an applied list decides the local player's access.</summary>
[Collection("host")]
public sealed class AccessListTests(HostFixture host)
{
    internal static void Apply(string stage, ulong blacklisted = 0, ulong flagged = 0, ulong developer = 0)
    {
        // Id 0 means no entry, giving an empty list.
        static List<AccessControlModule.AccessEntry> Entry(ulong id) =>
            id == 0 ? new() : new() { new AccessControlModule.AccessEntry { PlatformId = id.ToString(), Name = "Player", Reason = "Test entry" } };
        // The version is one above the current list's, so the list counts as newer; only the
        // public stage is marked released. Status becomes the failure message.
        Assert.True(AccessControlModule.ApplyList(new AccessControlModule.AccessList
        {
            Version = AccessControlModule.ListVersion + 1, Released = stage == "public", ReleaseStage = stage, UpdatedAt = DateTime.UtcNow.ToString("O"),
            Blacklist = Entry(blacklisted), Flagged = Entry(flagged), DevWhitelist = Entry(developer),
        }, "test", false), AccessControlModule.Status);
        // A hundred frames run before the test reads the lock state.
        Host.Program.RunFrames(100);
    }

    [Theory]
    [InlineData("public", false, false, false, "ACCESS_PUBLIC_ALLOWED")]
    [InlineData("public", true, false, true, "ACCESS_STEAM_BLACKLISTED")]
    [InlineData("public", false, true, false, "ACCESS_PUBLIC_ALLOWED")]
    [InlineData("private", false, false, true, "ACCESS_PRIVATE_NOT_WHITELISTED")]
    [InlineData("early_access", false, false, true, "ACCESS_PAIRING_REQUIRED")]
    public void TheListsEntriesAndReleaseStageDecideTheLock(string stage, bool blacklisted, bool flagged, bool locked, string code)
    {
        // Each case starts from the state BeginBehindTheLock sets.
        HostFixture.BeginBehindTheLock();
        ulong me = Steamworks.SteamSignIn.Id;
        try
        {
            Apply(stage, blacklisted ? me : 0, flagged ? me : 0);
            Assert.Equal(locked, AccessControlModule.LocalBlocked);
            Assert.Equal(code, AccessControlModule.LocalDecisionCode);
            // A flagged entry is recorded, but on the public stage it does not lock the player.
            Assert.Equal(flagged, AccessControlModule.IsFlagged(me));
        }
        finally { Apply("public"); }
        Assert.False(AccessControlModule.LocalBlocked);
    }
}
