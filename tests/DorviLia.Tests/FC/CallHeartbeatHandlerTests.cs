/*
 * Feeds heartbeats into CallHeartbeatHandler and runs its dead-call check against the shared test
 * database. The cases are a hang-up, a live call, a call that went silent and a call already ended
 * in the database. Each test saves its own call row first, so the handler's map and the database
 * refer to the same id.
 */
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.FC.Library;
using DorviLia.FC.Library.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.FC;

// The dead-call check of the call heartbeat handler writes the end of a call into the repository.
[Collection("ConnectDatabase")]
public class CallHeartbeatHandlerTests(ConnectDatabaseFixture fixture)
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so each test gets a fresh
    /// handler while the fixture's repository is shared.
    /// </summary>
    private readonly CallHeartbeatHandler _handler = new(fixture.Repository, NullLogger<CallHeartbeatHandler>.Instance);

    /// <summary>
    /// The database fills in the id, which the heartbeats below use to point at this row.
    /// </summary>
    private async Task<GatewayCallActivity> NewOngoingCall()
    {
        return await fixture.Repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(new GatewayCallActivity
        {
            TenantId = "test-heartbeat",
            Caller = "room@customer.example"
        });
    }

    [Fact]
    public async Task A_call_whose_caller_hung_up_is_ended_with_its_reason_and_details()
    {
        var call = await NewOngoingCall();
        // The test expects the hang-up flag, not the heartbeat's age, to end this call.
        var lastBeat = DateTimeOffset.UtcNow.AddSeconds(-3);
        _handler.HandleNewCallHeartbeat(new CallMonitorDataClass
        {
            GatewayCallActivityID = call.Id,
            TimeStamp = lastBeat,
            HangupPressed = true,
            StateHistory = ["Started", "ConnectedToMeetingService"]
        });

        await _handler.CheckForDeadCalls();

        var ended = await fixture.Repository.Get_gatewaycallActivity_byId(call.Id);
        Assert.Equal(GatewaycallEndreasonEnum.OK.ToString(), ended.EndReason);
        // Compared in whole seconds because PostgreSQL keeps microseconds while DateTimeOffset
        // keeps 100 ns ticks.
        Assert.Equal(lastBeat.ToUnixTimeSeconds(), ended.ActualEndAt!.Value.ToUnixTimeSeconds());
        Assert.Contains("\"HangupPressed\":true", ended.CallDetails);
        // An ended call is removed from the handler's map, so later checks skip it.
        Assert.False(_handler.CallHeartbeats.ContainsKey(call.Id));
    }

    [Fact]
    public async Task A_call_with_fresh_heartbeats_and_no_end_signal_stays_monitored()
    {
        var call = await NewOngoingCall();
        _handler.HandleNewCallHeartbeat(new CallMonitorDataClass
        {
            GatewayCallActivityID = call.Id,
            TimeStamp = DateTimeOffset.UtcNow,
            StateHistory = ["Started"]
        });

        await _handler.CheckForDeadCalls();

        Assert.True(_handler.CallHeartbeats.ContainsKey(call.Id));
        Assert.Null((await fixture.Repository.Get_gatewaycallActivity_byId(call.Id)).ActualEndAt);
    }

    [Fact]
    public async Task A_call_silent_for_longer_than_the_limit_is_declared_dead_without_states()
    {
        var call = await NewOngoingCall();
        // The timestamp lies one minute past MaxTimeAfterHeartbeatBeforeDeclaringDead and no
        // StateHistory is given, which is what the expected end reason names.
        _handler.HandleNewCallHeartbeat(new CallMonitorDataClass
        {
            GatewayCallActivityID = call.Id,
            TimeStamp = DateTimeOffset.UtcNow - _handler.MaxTimeAfterHeartbeatBeforeDeclaringDead - TimeSpan.FromMinutes(1)
        });

        await _handler.CheckForDeadCalls();

        var ended = await fixture.Repository.Get_gatewaycallActivity_byId(call.Id);
        Assert.Equal(GatewaycallEndreasonEnum.REJECTED_NO_CALLSTATES_FOUND.ToString(), ended.EndReason);
        Assert.NotNull(ended.ActualEndAt);
    }

    [Fact]
    public async Task A_call_already_ended_in_the_database_keeps_its_end_reason()
    {
        var call = await NewOngoingCall();
        // The row is ended before the handler hears of the call, so the check finds it already
        // ended.
        await fixture.Repository.UpdateGatewaycallactivityAsEnded(call.Id, "HANGUP_FROM_API");
        _handler.HandleNewCallHeartbeat(new CallMonitorDataClass
        {
            GatewayCallActivityID = call.Id,
            TimeStamp = DateTimeOffset.UtcNow,
            HangupPressed = true,
            StateHistory = ["Failed"]
        });

        await _handler.CheckForDeadCalls();

        // The end reason already stored wins over anything the heartbeat would set, yet the call
        // still leaves the handler's map.
        Assert.Equal("HANGUP_FROM_API", (await fixture.Repository.Get_gatewaycallActivity_byId(call.Id)).EndReason);
        Assert.False(_handler.CallHeartbeats.ContainsKey(call.Id));
    }
}
