/*
 * Wraps the shop server's JSON HTTP API for the desktop client, keeping the bearer access token in
 * memory and the refresh token in an ITokenStore. Nearly every call goes through SendAsync, and
 * the event stream goes through OpenStreamAsync. Both attach the device, branch and token headers
 * and serialize with the shared Json options. After the first 401 on an authenticated call they
 * run RefreshAsync and retry once. RefreshAsync is serialized by a semaphore, and Accept stores
 * whatever a login or refresh returns. Failed responses become ApiException through ToError. A 426
 * becomes UpgradeRequiredException, and a refresh rejected with 401/403, or with no stored token,
 * becomes SessionExpiredException. LoginAsync or ResumeAsync is meant to run first; otherwise
 * authenticated calls start without a token and depend on that refresh path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bramemex.Core.Pos;

namespace Bramemex.Core.Api;

/// <summary>
/// Carries the HTTP status, an error code and any per-field errors of a failed call. ToError builds
/// it from the response body.
/// </summary>
public class ApiException : Exception
{
    /// <summary>
    /// A null errors list becomes an empty array, so Errors is never null and Plain can loop over
    /// it directly.
    /// </summary>
    public ApiException(int status, string code, string message, IReadOnlyList<FieldError>? errors = null) : base(message)
    {
        Status = status;
        Code = code;
        Errors = errors ?? Array.Empty<FieldError>();
    }

    public int Status { get; }
    public string Code { get; }
    public IReadOnlyList<FieldError> Errors { get; }

    /// <summary>Message plus the per-field reasons, plain (no "field:" prefixes) — safe to show a
    /// shopkeeper.</summary>
    public string Plain
    {
        get
        {
            // Keeps distinct non-blank field messages in their original order and joins them with
            // spaces. For example, two errors reading "Too long" and one reading "Required" give
            // "Too long Required". With no usable field message it falls back to the exception's
            // Message.
            var reasons = new List<string>();
            foreach (var e in Errors)
                if (!String.IsNullOrWhiteSpace(e.Message) && !reasons.Contains(e.Message)) reasons.Add(e.Message);
            return reasons.Count > 0 ? String.Join(" ", reasons) : Message;
        }
    }
}

/// <summary>
/// ToError returns this for status 426, so callers can catch it apart from other API errors.
/// </summary>
public sealed class UpgradeRequiredException : ApiException
{
    public UpgradeRequiredException(string message) : base(426, "UPGRADE_REQUIRED", message) { }
}

/// <summary>
/// Thrown by RefreshAsync when no refresh token is stored or the server rejects the refresh with
/// 401/403. ResumeAsync catches it to mean "log in again".
/// </summary>
public sealed class SessionExpiredException : ApiException
{
    public SessionExpiredException(string message) : base(401, "UNAUTHENTICATED", message) { }
}

public sealed class ApiClient : IDisposable
{
    private readonly HttpMessageHandler _handler;
    private readonly HttpClient _http;
    /// <summary>
    /// Second client on the same handler with no timeout, used only for the long-lived response
    /// opened by OpenStreamAsync.
    /// </summary>
    private readonly HttpClient _stream;
    private readonly ITokenStore _tokens;
    /// <summary>
    /// Lets one refresh run at a time, so racing 401s share a single token rotation.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Lives only in memory. What survives a restart is the refresh token held by _tokens.
    /// </summary>
    private string? _accessToken;

    public ApiClient(Uri baseUrl, string appVersion, ITokenStore tokens, HttpMessageHandler? handler = null)
    {
        _tokens = tokens;
        // Dispose disposes this handler even when the caller supplied it. Both clients are built
        // with disposeHandler false, so neither can dispose it first.
        _handler = handler ?? new HttpClientHandler { AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip };
        var root = baseUrl.ToString();
        // The trailing slash matters for relative paths such as "auth/login". Without it the base
        // address's last segment is replaced by the relative path; with it that segment is kept
        // and the path is appended.
        var url = new Uri(root.EndsWith("/") ? root : root + "/");
        // Ordinary calls give up after 30 seconds.
        _http = new HttpClient(_handler, disposeHandler: false) { BaseAddress = url, Timeout = TimeSpan.FromSeconds(30) };
        _stream = new HttpClient(_handler, disposeHandler: false) { BaseAddress = url, Timeout = Timeout.InfiniteTimeSpan };
        foreach (var client in new[] { _http, _stream })
        {
            client.DefaultRequestHeaders.Add("X-Client", "desktop");
            client.DefaultRequestHeaders.Add("X-App-Version", appVersion);
        }
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _stream.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
    }

    /// <summary>
    /// Set by Accept on login or refresh and by MeAsync, and cleared by LogoutAsync.
    /// </summary>
    public Me? Me { get; private set; }
    public string? DeviceId { get; set; }
    /// <summary>
    /// DeviceId and BranchId are sent as X-Device-Id / X-Branch-Id headers whenever set. Accept
    /// fills BranchId from Me only while it is still null.
    /// </summary>
    public string? BranchId { get; set; }
    /// <summary>
    /// True once an access token is held. It does not tell whether the server still accepts it.
    /// </summary>
    public bool HasSession => _accessToken is not null;

    public void Dispose()
    {
        // Both clients are disposed before the shared handler they use.
        _http.Dispose();
        _stream.Dispose();
        _handler.Dispose();
    }

    // Public so the UI can render an "update required" screen.
    public Task<AppConfig> AppConfigAsync(string version, CancellationToken ct = default) =>
        SendAsync<AppConfig>(HttpMethod.Get, "app/config?platform=desktop&version=" + Uri.EscapeDataString(version), null, auth: false, ct);

    // ---------- auth ----------

    public async Task<LoginResponse> LoginAsync(LoginRequest req, CancellationToken ct = default)
    {
        // Sent without auth. Only a response of kind "session" is stored; other kinds are returned
        // untouched for the caller to handle.
        var response = await SendAsync<LoginResponse>(HttpMethod.Post, "auth/login", req, auth: false, ct).ConfigureAwait(false);
        if (response.Kind == "session") Accept(response);
        return response;
    }

    /// <summary>Startup: if there is a saved session, try to revive it. Returns false when the user must log in.</summary>
    public async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        // Without a stored refresh token there is nothing to revive.
        if (_tokens.Load() is null) return false;
        try
        {
            // A null stale token skips the already-refreshed check, so a refresh request is always
            // sent. Errors other than SessionExpiredException, such as network failures,
            // propagate.
            await RefreshAsync(staleAccessToken: null, ct).ConfigureAwait(false);
            return true;
        }
        catch (SessionExpiredException)
        {
            return false;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The server is told only when an access token exists; a failed call (an API error, no
        // network, a timeout) does not stop the local sign-out below.
        try { if (_accessToken is not null) await SendAsync<object?>(HttpMethod.Post, "auth/logout", new { scope = false }, auth: true, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is ApiException or HttpRequestException or OperationCanceledException) { /* logging out locally matters more */ }
        // Local state is cleared in every case. Save(null) drops the stored refresh token, so the
        // next ResumeAsync returns false.
        _accessToken = null;
        Me = null;
        _tokens.Save(null);
    }

    /// <summary>
    /// Stores a login or refresh result. Me keeps its old value when the response has none. The
    /// stored refresh token is replaced only when a new one arrives.
    /// </summary>
    private void Accept(LoginResponse s)
    {
        _accessToken = s.AccessToken;
        Me = s.Me ?? Me;
        if (s.RefreshToken is not null) _tokens.Save(s.RefreshToken);
        BranchId ??= Me?.CurrentBranchId;
    }

    /// <summary>Single-flight refresh: when several calls race on 401 they share one rotation.</summary>
    private async Task RefreshAsync(string? staleAccessToken, CancellationToken ct)
    {
        // Example: two calls send with token A and both get 401. The first to get the lock
        // refreshes to token B. The second then sees B differs from A and returns at once, and its
        // caller retries with B. If ct cancels the wait, the lock is never taken and the finally
        // is never reached.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller already refreshed while we waited for the lock.
            if (staleAccessToken is not null && _accessToken != staleAccessToken) return;
            var refresh = _tokens.Load();
            // No stored refresh token means the session cannot be revived.
            if (refresh is null) throw new SessionExpiredException("Please log in.");
            try
            {
                // auth false keeps SendAsync from calling RefreshAsync again on a 401. That call
                // would block forever on the semaphore this method already holds.
                var s = await SendAsync<LoginResponse>(HttpMethod.Post, "auth/refresh", new { refreshToken = refresh }, auth: false, ct).ConfigureAwait(false);
                Accept(s);
            }
            catch (ApiException ex) when (ex.Status == 401 || ex.Status == 403)
            {
                // Only 401/403 end the session. Other statuses and network errors leave both
                // tokens as they were and propagate unchanged.
                _tokens.Save(null);
                _accessToken = null;
                throw new SessionExpiredException(ex.Message);
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task<Me> MeAsync(CancellationToken ct = default)
    {
        // Also updates the cached Me used by Accept and callers.
        var me = await GetAsync<Me>("auth/me", ct).ConfigureAwait(false);
        Me = me;
        return me;
    }

    /// <summary>The SSE connection. Returns the open response; the caller reads it.</summary>
    public async Task<HttpResponseMessage> OpenStreamAsync(string topics, string? lastEventId, CancellationToken ct)
    {
        // Follows the same one-retry-after-401 rule as SendAsync. On success the response is
        // returned undisposed, so the caller owns it and must dispose it.
        var attempt = 0;
        while (true)
        {
            var token = _accessToken;
            // With no access token a refresh is forced first. It throws SessionExpiredException
            // when no refresh token is stored.
            if (token is null) { await RefreshAsync(null, ct).ConfigureAwait(false); token = _accessToken; }
            var req = new HttpRequestMessage(HttpMethod.Get, "realtime?topics=" + Uri.EscapeDataString(topics));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (DeviceId is not null) req.Headers.Add("X-Device-Id", DeviceId);
            // Added only when resuming, carrying the last event id the caller received.
            if (lastEventId is not null) req.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId);
            // ResponseHeadersRead returns once headers arrive, leaving the open-ended body for the
            // caller to read.
            var res = await _stream.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (res.IsSuccessStatusCode) return res;
            var status = (int)res.StatusCode;
            // The error body is read before the response is disposed, so ToError can still parse
            // it.
            var text = res.Content is null ? "" : await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            res.Dispose();
            req.Dispose();
            // token is the one just rejected, so RefreshAsync skips the network call if another
            // caller has already rotated it.
            if (status == 401 && attempt == 0) { await RefreshAsync(token, ct).ConfigureAwait(false); attempt++; continue; }
            throw ToError(status, text);
        }
    }

    // ---------- settings / bootstrap ----------

    /// <summary>One settings group, with its version (for ETag / If-Match).</summary>
    public Task<SettingsGroup<T>> SettingsGroupAsync<T>(string group, CancellationToken ct = default) where T : class, new() =>
        GetAsync<SettingsGroup<T>>("settings/" + group, ct);

    /// <summary>Save a group. Throws ApiException 412 SETTINGS_CHANGED when the baseline is stale.</summary>
    public Task<SettingsGroup<T>> UpdateSettingsAsync<T>(string group, object patch, int version, CancellationToken ct = default) where T : class, new() =>
        SendAsync<SettingsGroup<T>>(new HttpMethod("PATCH"), "settings/" + group, patch, auth: true, ct, ifMatch: "\"" + version + "\"");

    public Task<SettingsBootstrap> SettingsAsync(CancellationToken ct = default) =>
        GetAsync<SettingsBootstrap>("settings/bootstrap", ct);

    /// <summary>
    /// A null branchId leaves out the filter.
    /// </summary>
    public Task<List<Warehouse>> WarehousesAsync(string? branchId, CancellationToken ct = default) =>
        GetAsync<List<Warehouse>>("warehouses" + (branchId is null ? "" : "?branchId=" + branchId), ct);

    // ---------- catalog + sales ----------

    public Task<List<PosItem>> SearchAsync(string q, CancellationToken ct = default) =>
        GetAsync<List<PosItem>>("products/search?limit=24&q=" + Uri.EscapeDataString(q), ct);

    public async Task<PosItem?> ByBarcodeAsync(string code, CancellationToken ct = default)
    {
        // A 404 means no product has this barcode and yields null. Other errors propagate.
        try { return await GetAsync<PosItem>("products/barcode/" + Uri.EscapeDataString(code), ct).ConfigureAwait(false); }
        catch (ApiException e) when (e.Status == 404) { return null; }
    }

    public Task<List<PaymentMethod>> PaymentMethodsAsync(CancellationToken ct = default) =>
        GetAsync<List<PaymentMethod>>("payment-methods", ct);

    /// <summary>One POST /sales — synchronous. On a connection failure the caller is asked to check and try again.</summary>
    public Task<SaleDetail> CreateSaleAsync(SaleCreate sale, string idempotencyKey, CancellationToken ct = default) =>
        SendAsync<SaleDetail>(HttpMethod.Post, "sales", sale, auth: true, ct, idempotencyKey: idempotencyKey);

    /// <summary>One-shot token minted from this session, optionally with the page the browser should land on.</summary>
    public Task<WebHandoff> WebHandoffAsync(string? next = null, CancellationToken ct = default) =>
        SendAsync<WebHandoff>(HttpMethod.Post, "auth/web-handoff", next is null ? new { } : new { next }, auth: true, ct);

    /// <summary>The all-in print view for one invoice.</summary>
    public Task<PrintableInvoice> PrintableAsync(string saleId, CancellationToken ct = default) =>
        GetAsync<PrintableInvoice>("sales/" + saleId + "/print", ct);

    /// <summary>This device's open drawer, or null when none is open.</summary>
    public async Task<RegisterSession?> CurrentRegisterAsync(CancellationToken ct = default)
    {
        // Both a 404 and a successful empty or null body give null. Other errors propagate.
        try { return await GetAsync<RegisterSession?>("registers/current", ct).ConfigureAwait(false); }
        catch (ApiException e) when (e.Status == 404) { return null; }
    }

    /// <summary>
    /// A new idempotency key is made per call. It only guards SendAsync's own retry after a 401,
    /// which reuses it, not separate calls.
    /// </summary>
    public Task<RegisterSession> OpenRegisterAsync(string openingCash, CancellationToken ct = default) =>
        SendAsync<RegisterSession>(HttpMethod.Post, "registers/open", new { openingCash }, auth: true, ct, idempotencyKey: Guid.NewGuid().ToString());

    /// <summary>
    /// Blank notes become null, and the shared Json options then leave the note property out of the
    /// body entirely.
    /// </summary>
    public Task<RegisterSession> CloseRegisterAsync(IEnumerable<(string Method, string Counted)> counted, string? note, CancellationToken ct = default) =>
        SendAsync<RegisterSession>(HttpMethod.Post, "registers/current/close", new
        {
            counted = counted.Select(c => new { method = c.Method, amount = c.Counted }).ToList(),
            note = string.IsNullOrWhiteSpace(note) ? null : note,
        }, auth: true, ct, idempotencyKey: Guid.NewGuid().ToString());

    /// <summary>
    /// The search term is appended, escaped, only when it has non-whitespace text.
    /// </summary>
    public Task<Page<SaleListItem>> RecentSalesAsync(string? q, int limit = 30, CancellationToken ct = default) =>
        GetAsync<Page<SaleListItem>>("sales?docType=invoice&channel=pos&limit=" + limit + (string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q)), ct);

    // ---------- restaurant ----------

    public Task<FloorPlan> FloorPlanAsync(CancellationToken ct = default) =>
        GetAsync<FloorPlan>("restaurant/floor-plan", ct);

    public Task<RestaurantMenu> MenuAsync(CancellationToken ct = default) =>
        GetAsync<RestaurantMenu>("restaurant/menu", ct);

    public Task<List<RestaurantOrder>> OpenOrdersAsync(CancellationToken ct = default) =>
        GetAsync<List<RestaurantOrder>>("restaurant/orders?status=open", ct);

    public Task<RestaurantOrder> OrderAsync(string id, CancellationToken ct = default) =>
        GetAsync<RestaurantOrder>("restaurant/orders/" + id, ct);

    public Task<RestaurantOrder> OpenOrderAsync(string orderType, string? tableId, int guests, CancellationToken ct = default) =>
        SendAsync<RestaurantOrder>(HttpMethod.Post, "restaurant/orders",
            new { orderType, tableId, guests }, auth: true, ct, idempotencyKey: Guid.NewGuid().ToString());

    public Task<RestaurantOrder> AddLinesAsync(string orderId, IEnumerable<OrderLineInput> lines, CancellationToken ct = default) =>
        SendAsync<RestaurantOrder>(HttpMethod.Post, "restaurant/orders/" + orderId + "/lines",
            new { lines = lines.ToList() }, auth: true, ct, idempotencyKey: Guid.NewGuid().ToString());

    public Task<RestaurantOrder> SetLineQtyAsync(string orderId, string lineId, string qty, CancellationToken ct = default) =>
        SendAsync<RestaurantOrder>(new HttpMethod("PATCH"), "restaurant/orders/" + orderId + "/lines/" + lineId,
            new { qty }, auth: true, ct);

    public Task<RestaurantOrder> CancelLineAsync(string orderId, string lineId, string reason, CancellationToken ct = default) =>
        SendAsync<RestaurantOrder>(HttpMethod.Post, "restaurant/orders/" + orderId + "/lines/" + lineId + "/cancel",
            new { reason }, auth: true, ct);

    public Task<SendResult> SendToKitchenAsync(string orderId, CancellationToken ct = default) =>
        SendAsync<SendResult>(HttpMethod.Post, "restaurant/orders/" + orderId + "/send",
            new { }, auth: true, ct, idempotencyKey: Guid.NewGuid().ToString());

    public Task<PreBill> PreBillAsync(string orderId, CancellationToken ct = default) =>
        SendAsync<PreBill>(HttpMethod.Post, "restaurant/orders/" + orderId + "/pre-bill", new { }, auth: true, ct);

    /// <summary>
    /// Sends a single payment at position 0 carrying the whole amount, along with expectedTotal.
    /// </summary>
    public Task<SettleResult> SettleAsync(string orderId, string methodId, string amount, string expectedTotal, CancellationToken ct = default) =>
        SendAsync<SettleResult>(HttpMethod.Post, "restaurant/orders/" + orderId + "/settle",
            new { expectedTotal, payments = new[] { new { position = 0, methodId, amount } } }, auth: true, ct,
            idempotencyKey: Guid.NewGuid().ToString());

    // ---------- pricing + printers ----------

    public Task<List<PrinterInfo>> PrintersAsync(CancellationToken ct = default) =>
        GetAsync<List<PrinterInfo>>("printers", ct);

    /// <summary>
    /// Two sequential GETs: the active rules, then all categories. Each category id is mapped to
    /// its parent id and attached to the rules. A duplicate category id makes ToDictionary throw
    /// ArgumentException.
    /// </summary>
    public async Task<PricingRules?> PricingAsync(CancellationToken ct = default)
    {
        var p = await GetAsync<PricingRules>("pricing/active", ct).ConfigureAwait(false);
        var cats = await GetAsync<List<CategoryItem>>("categories", ct).ConfigureAwait(false);
        p.CategoryParents = cats.ToDictionary(c => c.Id, c => c.ParentId);
        return p;
    }

    // ---------- devices ----------

    public Task<Device> RegisterDeviceAsync(string name, string? branchId, string? warehouseId, string appVersion, CancellationToken ct = default) =>
        SendAsync<Device>(HttpMethod.Post, "devices", new { name, type = "desktop", branchId, warehouseId, appVersion }, auth: true, ct, idempotencyKey: Guid.NewGuid().ToString());

    public Task<Device> TrustDeviceAsync(string deviceId, CancellationToken ct = default) =>
        SendAsync<Device>(new HttpMethod("PATCH"), "devices/" + deviceId, new { trusted = true }, auth: true, ct);

    // ---------- sync ----------

    public Task<SyncSnapshot> SnapshotAsync(string? after, CancellationToken ct = default) =>
        GetAsync<SyncSnapshot>("sync/snapshot?entity=items&limit=1000" + (after is null ? "" : "&after=" + Uri.EscapeDataString(after)), ct);

    public Task<TillStock> ProductStockAsync(string warehouseId, string productId, CancellationToken ct = default) =>
        GetAsync<TillStock>("sync/stock?warehouseId=" + warehouseId + "&productId=" + productId, ct);

    /// <summary>Staff of this branch, for the bill's Served-by dropdown.</summary>
    public Task<List<ServiceStaffOption>> ServiceStaffAsync(CancellationToken ct = default) =>
        GetAsync<List<ServiceStaffOption>>("sales/service-staff", ct);

    /// <summary>Customers snapshot. Feeds the on-device customer search.</summary>
    public Task<SyncSnapshot> CustomersSnapshotAsync(string? after, CancellationToken ct = default) =>
        GetAsync<SyncSnapshot>("sync/snapshot?entity=customers&limit=1000" + (after is null ? "" : "&after=" + Uri.EscapeDataString(after)), ct);

    /// <summary>
    /// Asks for up to 500 entries starting from the given cursor.
    /// </summary>
    public Task<SyncPull> PullAsync(long cursor, CancellationToken ct = default) =>
        GetAsync<SyncPull>("sync/pull?limit=500&cursor=" + cursor, ct);

    /// <summary>The offline roster: the cashiers with their till PIN verifiers, for signing in without the server.</summary>
    public Task<PosRoster> PosRosterAsync(CancellationToken ct = default) =>
        GetAsync<PosRoster>("sync/pos-roster", ct);

    public Task<NumberBlock> NumberBlockAsync(string deviceId, int count, CancellationToken ct = default) =>
        SendAsync<NumberBlock>(HttpMethod.Post, "devices/" + deviceId + "/number-blocks", new { count }, auth: true, ct);

    /// <summary>
    /// The list is wrapped as a JSON object with a single commands property.
    /// </summary>
    public Task<SyncPushResponse> PushAsync(IReadOnlyList<SyncCommand> commands, CancellationToken ct = default) =>
        SendAsync<SyncPushResponse>(HttpMethod.Post, "sync/push", new { commands }, auth: true, ct);

    // ---------- internals ----------

    public Task<T> GetAsync<T>(string path, CancellationToken ct = default) => SendAsync<T>(HttpMethod.Get, path, null, auth: true, ct);

    /// <summary>
    /// Shared by every request body and response: camelCase names on output, case-insensitive
    /// matching on input, and null properties left out of what is written.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Runs at most two attempts. The second happens only after a 401 on an authenticated call
    /// followed by a successful refresh; any other non-success status becomes an exception from
    /// ToError.
    /// </summary>
    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool auth, CancellationToken ct, string? idempotencyKey = null, string? ifMatch = null)
    {
        var attempt = 0;
        while (true)
        {
            // The token is captured before sending, so RefreshAsync can tell after a 401 whether
            // it is still the current one.
            var token = _accessToken;
            // A new request message is built on each pass, since HttpClient will not send the same
            // message twice.
            using var req = new HttpRequestMessage(method, path);
            // An authenticated call with no token goes out without Authorization. If the server
            // answers 401, the refresh path below runs.
            if (auth && token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (DeviceId is not null) req.Headers.Add("X-Device-Id", DeviceId);
            if (BranchId is not null) req.Headers.Add("X-Branch-Id", BranchId);
            if (idempotencyKey is not null) req.Headers.Add("Idempotency-Key", idempotencyKey);
            if (ifMatch is not null) req.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read for both outcomes: deserialized into T on success, or parsed as a
            // problem document on failure.
            var text = res.Content is null ? "" : await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                // When T is object, as in LogoutAsync, or the body is empty, default is returned
                // without parsing, which is null for reference types.
                if (typeof(T) == typeof(object) || string.IsNullOrEmpty(text)) return default!;
                return JsonSerializer.Deserialize<T>(text, Json)!;
            }

            var status = (int)res.StatusCode;
            // attempt allows a single refresh; a second 401 falls through to ToError.
            if (status == 401 && auth && attempt == 0)
            {
                await RefreshAsync(token, ct).ConfigureAwait(false);
                attempt++;
                continue;
            }
            throw ToError(status, text);
        }
    }

    /// <summary>
    /// Builds the exception from a problem-style JSON body. The message comes from Detail, then
    /// Title, then generic text, e.g. "Request failed (502)" for an unparseable 502 page. Empty or
    /// non-JSON bodies raise JsonException, which is caught so they simply yield no problem.
    /// </summary>
    private static ApiException ToError(int status, string text)
    {
        Problem? problem = null;
        try { problem = JsonSerializer.Deserialize<Problem>(text, Json); } catch (JsonException) { }
        var message = problem?.Detail ?? problem?.Title ?? "Request failed (" + status + ")";
        if (status == 426) return new UpgradeRequiredException(message);
        // Without a problem code the code is derived from the status, e.g. HTTP_500.
        return new ApiException(status, problem?.Code ?? "HTTP_" + status, message, problem?.Errors);
    }
}
