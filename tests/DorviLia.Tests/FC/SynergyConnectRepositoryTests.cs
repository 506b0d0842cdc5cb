/*
 * Round-trips gateway call activities through SynergyConnectRepository on the shared connect
 * database. The tests cover an insert read back by id, a save by id that merges into the stored
 * row, age-based pruning and a conditional update that marks a call ended. Rows written here are
 * told apart from those of other runs by a tenant id that is made new for each test instance.
 */
using DorviLia.FC.Database;
using DorviLia.FC.Library.Models;

namespace DorviLia.Tests.FC;

[Collection("ConnectDatabase")]
public class SynergyConnectRepositoryTests(ConnectDatabaseFixture fixture)
{
    private readonly SynergyConnectRepository _repository = fixture.Repository;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test writes under its own GUID
    /// tenant id.
    /// </summary>
    private readonly string _tenantId = "test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task A_new_call_activity_gets_an_id_and_is_read_back()
    {
        var saved = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = _tenantId,
            Caller = "room1@customer.example",
            DialedUri = "go.1234@connect.example",
            SessionId = "session-1",
            InitiatedAt = DateTimeOffset.UtcNow
        });

        // The object is saved with no id, and the save returns it with one filled in.
        Assert.False(string.IsNullOrEmpty(saved.Id));
        var read = await _repository.Get_gatewaycallActivity_byId(saved.Id);
        Assert.Equal(_tenantId, read.TenantId);
        Assert.Equal("room1@customer.example", read.Caller);
        // Nothing set an end time, so the activity reads back as not ended.
        Assert.Null(read.ActualEndAt);
    }

    [Fact]
    public async Task A_save_with_an_existing_id_keeps_the_stored_values_it_leaves_null()
    {
        var first = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = _tenantId,
            Caller = "room2@customer.example",
            DialedUri = "t.5678@connect.example",
            MeetingTypeIdentifier = "Teams",
            EndpointDisplayName = "Room 2"
        });

        // Only Id, Mediahostname and EndReason are set here. The assertions below show which
        // stored fields survive the nulls in all the other properties.
        var merged = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            Id = first.Id,
            Mediahostname = "media-7",
            EndReason = "HANGUP"
        });

        Assert.Equal(first.Id, merged.Id);
        Assert.Equal(_tenantId, merged.TenantId);
        Assert.Equal("room2@customer.example", merged.Caller);
        Assert.Equal("Teams", merged.MeetingTypeIdentifier);
        Assert.Equal("media-7", merged.Mediahostname);
        Assert.Equal("HANGUP", merged.EndReason);
        // The display name is not among the merged fields, so the null sent replaces it.
        Assert.Null(merged.EndpointDisplayName);
    }

    [Fact]
    public async Task Pruning_removes_only_activities_that_ended_before_the_cutoff()
    {
        var endedLongAgo = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = _tenantId,
            ActualEndAt = DateTimeOffset.UtcNow.AddDays(-40)
        });
        var endedRecently = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = _tenantId,
            ActualEndAt = DateTimeOffset.UtcNow.AddDays(-1)
        });
        var ongoing = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = _tenantId
        });

        // The cutoff is 30 days back. The end 40 days ago falls before it and is deleted, the end
        // 1 day ago stays, and the row with no end time is left alone.
        int deleted = await _repository.Prune_ongoingGatewaycallactivities(TimeSpan.FromDays(30));

        // The check is at least one rather than exactly one, because the shared table can hold old
        // ended rows from other tests or runs, and the same prune removes those too.
        Assert.True(deleted >= 1);
        Assert.Null(await _repository.Get_gatewaycallActivity_byId(endedLongAgo.Id));
        Assert.NotNull(await _repository.Get_gatewaycallActivity_byId(endedRecently.Id));
        Assert.NotNull(await _repository.Get_gatewaycallActivity_byId(ongoing.Id));
    }

    [Fact]
    public async Task Updating_as_ended_only_if_not_ended_leaves_an_ended_call_alone()
    {
        var activity = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = _tenantId
        });

        // The first call ends the open activity and returns true. The second finds it already
        // ended and, with onlyIfNotEndedYet, returns false.
        Assert.True(await _repository.UpdateGatewaycallactivityAsEnded(activity.Id, "HANGUP", onlyIfNotEndedYet: true));
        Assert.False(await _repository.UpdateGatewaycallactivityAsEnded(activity.Id, "TIMEOUT", onlyIfNotEndedYet: true));
        // TIMEOUT was never written, so the first end reason stays as recorded.
        Assert.Equal("HANGUP", (await _repository.Get_gatewaycallActivity_byId(activity.Id)).EndReason);
    }
}
