/*
 * Exercises the client library against the server that ClientFixture provides. It checks how
 * failed calls surface as MilanorApiException with an HTTP status and an error code. It also
 * checks that write calls send their operation id as the Idempotency-Key header. RequestRecorder
 * captures outgoing requests, so a test can inspect what reached the wire, or confirm that nothing
 * did.
 */
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using Xunit;

namespace BraneRen.Milanor.Client.Tests;

public class MilanorApiClientTests(ClientFixture fixture) : IClassFixture<ClientFixture>
{
    [Fact]
    public async Task Failures_map_to_status_and_code()
    {
        var recorder = new RequestRecorder();
        using var anonymous = fixture.Client(recorder);
        // With no session applied, the client throws 401 not_authenticated by itself, and the
        // empty recorder on the check below shows that no request was sent.
        var local = await Assert.ThrowsAsync<MilanorApiException>(() => anonymous.GetBalanceAsync(default));
        Assert.Equal((401, "not_authenticated"), (local.StatusCode, local.Code));
        Assert.Empty(recorder.Requests);
        var login = await Assert.ThrowsAsync<MilanorApiException>(() => anonymous.LoginAsync("nobody", "wrong-pass", default));
        Assert.Equal((true, "invalid_credentials"), (login.IsUnauthorized, login.Code));

        var api = await fixture.RegisterAsync("mapper");
        var forbidden = await Assert.ThrowsAsync<MilanorApiException>(() => api.GetOperationsOverviewAsync(default));
        Assert.Equal((true, 403, "forbidden"), (forbidden.IsForbidden, forbidden.StatusCode, forbidden.Code));
        var missing = await Assert.ThrowsAsync<MilanorApiException>(() => api.GetTaskAsync(Guid.NewGuid(), default));
        Assert.Equal((404, "not_found"), (missing.StatusCode, missing.Code));
        var invalid = await Assert.ThrowsAsync<MilanorApiException>(() => api.TopUpAsync(new TopUpRequest(-5m), ClientFixture.Id(), default));
        Assert.Equal((400, "validation_failed"), (invalid.StatusCode, invalid.Code));

        // Counts SessionInvalidated raises, so the test can prove the event fires exactly once on
        // the server's 401.
        var invalidated = 0;
        api.SessionInvalidated += (_, _) => invalidated++;
        // Keeps the actor but swaps in a token the server cannot accept, with a future expiry, so
        // the client still sends the next call.
        api.ApplySession(api.ActorId!, "not-a-token", DateTimeOffset.UtcNow.AddHours(1));
        var expired = await Assert.ThrowsAsync<MilanorApiException>(() => api.GetBalanceAsync(default));
        Assert.Equal((true, 1), (expired.IsUnauthorized, invalidated));
    }

    [Fact]
    public async Task Writes_carry_their_operation_id_as_idempotency_key_and_a_repeat_is_replayed()
    {
        var recorder = new RequestRecorder();
        var api = await fixture.RegisterAsync("payer", recorder);
        // Both top-ups reuse operation id topup-1, so the second is a replay and the balance stays
        // 10, not 20.
        var first = await api.TopUpAsync(new TopUpRequest(10m), "topup-1", default);
        var again = await api.TopUpAsync(new TopUpRequest(10m), "topup-1", default);
        Assert.Equal((10m, 10m), (first.Balance, again.Balance));
        var writes = recorder.Requests.TakeLast(2).ToArray();
        Assert.All(writes, request => Assert.Equal("topup-1", request.Headers.GetValues("Idempotency-Key").Single()));
        // Each attempt gets its own X-Request-Id even though the two share an idempotency key.
        Assert.NotEqual(writes[0].Headers.GetValues("X-Request-Id").Single(), writes[1].Headers.GetValues("X-Request-Id").Single());
        await api.GetBalanceAsync(default);
        // Reads such as the balance query carry no Idempotency-Key at all.
        Assert.False(recorder.Requests[^1].Headers.Contains("Idempotency-Key"));

        // Reusing topup-1 with a different amount, 20 instead of 10, is refused with 409 rather
        // than replayed, and the balance still reads 10.
        var conflict = await Assert.ThrowsAsync<MilanorApiException>(() => api.TopUpAsync(new TopUpRequest(20m), "topup-1", default));
        Assert.Equal((409, "idempotency_conflict"), (conflict.StatusCode, conflict.Code));
        Assert.Equal(10m, (await api.GetBalanceAsync(default)).Balance);
    }
}
