/*
 * Wraps a WebApplicationFactory HttpClient that carries one actor's bearer token, giving tests
 * typed JSON calls that fail the test on an unexpected status. RegisterAsync and OperatorAsync
 * create the instances, and GetAsync and PostAsync both go through Read. Every SendAsync request
 * carries an Idempotency-Key, which is random unless the caller passes one. PublishAsync chains a
 * top-up, draft validation and publishing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BraneRen.Milanor.Server.Tests;

/// <summary>A signed-in account talking to an in-process server over HTTP.</summary>
public sealed class ServerApi(HttpClient http, string actorId)
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, which Read and
    /// FailAsync both rely on.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ActorId { get; } = actorId;
    public HttpClient Http { get; } = http;

    public static async Task<ServerApi> RegisterAsync(WebApplicationFactory<Program> server, string actorId)
    {
        var http = server.CreateClient();
        var login = await Read<LoginResponse>(await http.PostAsJsonAsync("/api/milanor/auth/register", new RegisterRequest(actorId, "password-1")));
        // Setting the default header authenticates every later call made on this client.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        return new ServerApi(http, actorId);
    }

    public static async Task<ServerApi> OperatorAsync(WebApplicationFactory<Program> server)
    {
        var http = server.CreateClient();
        // Logs in with fixed operator credentials instead of registering, so every call returns
        // the same operator actor.
        var login = await Read<LoginResponse>(await http.PostAsJsonAsync("/api/milanor/auth/login", new LoginRequest("ops-admin", "ops-admin-pass")));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        return new ServerApi(http, "ops-admin");
    }

    public async Task<T> GetAsync<T>(string path) => await Read<T>(await Http.GetAsync(path));

    public async Task<T> PostAsync<T>(string path, object body, string? key = null) => await Read<T>(await SendAsync(HttpMethod.Post, path, body, key));

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string? key = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        // A fresh key per call makes two identical posts distinct operations; pass key to replay
        // an operation or to look it up later.
        request.Headers.Add("Idempotency-Key", key ?? Guid.NewGuid().ToString("N"));
        return Http.SendAsync(request);
    }

    /// <summary>Posts and expects the error answer with this status and code.</summary>
    public async Task<OperationErrorResponse> FailAsync(HttpStatusCode status, string code, HttpMethod method, string path, object? body, string? key = null)
    {
        var response = await SendAsync(method, path, body, key);
        // The body is decoded as the error shape before the check, so a failure message shows both
        // the status and the decoded error.
        var error = await response.Content.ReadFromJsonAsync<OperationErrorResponse>(Json);
        Xunit.Assert.True(response.StatusCode == status && error?.Code == code, $"{response.StatusCode} {error}");
        return error!;
    }

    public static async Task<T> Read<T>(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The body is read before the status check so a failed assertion includes the server's
        // text.
        Xunit.Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>Tops up, then validates and publishes a generic online task with the given reward.</summary>
    public async Task<TaskResponse> PublishAsync(string title, decimal reward, ClaimPolicyDto? claim = null)
    {
        // Tops up exactly the reward first, so the account can fund the task it publishes.
        await PostAsync<BalanceResponse>("/api/milanor/balance/topup", new TopUpRequest(reward));
        var requirements = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["modality"] = "online", ["goal"] = title, ["time_window"] = "2030-01-05 09:00 至 2030-01-05 18:00", ["acceptance_criteria"] = "一页纪要"
        });
        var draft = new TaskDraftRequest(title, title + "，交付一页 Word 纪要", RequirementsJson: requirements, RewardAmount: reward, ClaimPolicy: claim);
        var validation = await PostAsync<TaskDraftValidationResponse>("/api/milanor/desktop/task-drafts/validate", draft);
        Xunit.Assert.True(validation.IsValid, string.Join(";", validation.Issues.Select(issue => issue.Message)));
        var published = await PostAsync<PublishTaskDraftResponse>("/api/milanor/desktop/task-drafts/publish",
            new PublishTaskDraftRequest(validation.Draft, validation.DraftHash, true));
        // Requiring published rejects drafts that went to review, so callers always get a live
        // task.
        Xunit.Assert.Equal("published", published.Decision);
        return published.Task!;
    }
}
