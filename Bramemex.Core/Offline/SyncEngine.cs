/*
 * Keeps a local copy of items, customers, units, staff, settings, payment methods, pricing, the
 * shift roster and a receipt-number pool in OfflineStore, so the till can search, price and sign
 * in without the server. Sales and customer quick-adds become SyncCommand entries in the store's
 * outbox, and FlushAsync later posts them to "sync/push" in batches of up to 50.
 * RefreshCatalogAsync either rebuilds items from paged snapshots or applies cursor-based deltas,
 * and saves items, cursor and changed customers only after every page has been read. Command ids
 * come from NewId, whose lock and last-millisecond field are static and so shared by every
 * instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Pos;

namespace Bramemex.Core.Offline
{
    /// <summary>
    /// The brain of POS offline mode. It sits between the UI and the network:
    ///   pull catalogue revisions -> local read model
    ///   sale              -> local outbox (with a receipt number taken from the device's pool)
    ///   flush             -> replay the outbox in order against the server
    /// Queuing a sale never touches the network.
    /// </summary>
    public sealed class SyncEngine
    {
        /// <summary>
        /// Store keys: reads and writes of one model must use the same key, while "units",
        /// "serviceStaff" and "pricing" are written as inline literals further down.
        /// </summary>
        const string ItemsKey = "items", CustomersKey = "customers", CursorKey = "cursor", RosterKey = "roster";
        const string SettingsKey = "settings", MethodsKey = "methods";
        /// <summary>
        /// IdLock guards _lastIdMs, and because both are static, ids keep increasing across all
        /// SyncEngine instances.
        /// </summary>
        static readonly object IdLock = new();
        static long _lastIdMs;

        readonly ApiClient _api;
        public OfflineStore Store { get; }
        /// <summary>
        /// One permit: FlushAsync waits with a zero timeout, so a second concurrent flush returns
        /// at once instead of queueing behind the first.
        /// </summary>
        readonly SemaphoreSlim _flushLock = new(1, 1);

        public SyncEngine(ApiClient api, OfflineStore store)
        {
            _api = api;
            Store = store;
        }

        /// <summary>
        /// Treats transport failures, timeouts and gateway errors (502/503/504) as offline. A
        /// TaskCanceledException whose own token (with no inner exception) or inner token was
        /// actually cancelled is a caller cancel, not offline, so it is not caught here.
        /// </summary>
        public static bool IsOffline(Exception e) =>
            e is HttpRequestException || (e is TaskCanceledException tc
                                          && !(tc.InnerException is null && tc.CancellationToken.IsCancellationRequested)
                                          && !(tc.InnerException is OperationCanceledException oc
                                               && oc.CancellationToken.IsCancellationRequested)) ||
            (e is ApiException api && (api.Status is 502 or 503 or 504));

        /// <summary>
        /// A missing store entry yields an empty list rather than null.
        /// </summary>
        public List<PosItem> Items => Store.Get<List<PosItem>>(ItemsKey) ?? new();

        // ---------- catalogue ----------

        public async Task<int> RefreshCatalogAsync(CancellationToken ct = default)
        {
            // Zero when no cursor has been stored yet, which sends the item refresh down the
            // full-snapshot branch.
            long cursor = Store.Get<CursorBox>(CursorKey)?.Value ?? 0;

            // Lookup table keyed by variation id.
            var map = Items.ToDictionary(i => i.VariationId, i => i);

            // Customers are seeded from a full snapshot the first time, then kept current from the delta stream.
            var people = Store.Get<List<ContactItem>>(CustomersKey);
            // On the first run peopleChanged starts true, so the seeded snapshot is saved even if
            // nothing else changes.
            var peopleMap = people is null ? new Dictionary<string, ContactItem>() : people.ToDictionary(c => c.Id, c => c);
            bool peopleChanged = people is null;
            if (people is null)
            {
                // Paging loop: the first call passes a null token, and it repeats until the server
                // returns no Next.
                string? next = null;
                do
                {
                    var p = await _api.CustomersSnapshotAsync(next, ct).ConfigureAwait(false);
                    foreach (var c in p.Customers) peopleMap[c.Id] = c;
                    next = p.Next;
                } while (next is not null);
            }

            // Legacy cache from before this shape/new fields: rebuild now. Otherwise stay current
            // with the delta stream.
            if (cursor == 0 || map.Count == 0 || map.Values.Any(i => i.Attributes is null))
            {
                // Cleared first so items missing from the new snapshot do not survive the rebuild.
                map.Clear();
                string? next = null;
                do
                {
                    var snap = await _api.SnapshotAsync(next, ct).ConfigureAwait(false);
                    foreach (var it in snap.Items) map[it.VariationId] = it;
                    // Each page overwrites the cursor, so the last page's cursor is the starting
                    // point for later delta pulls.
                    cursor = snap.Cursor;
                    next = snap.Next;
                } while (next is not null);
            }
            else
            {
                // Declared outside the loop so the while condition can read HasMore from the last
                // page.
                SyncPull delta;
                do
                {
                    delta = await _api.PullAsync(cursor, ct).ConfigureAwait(false);
                    foreach (var it in delta.Items) map[it.VariationId] = it; // upsert
                    // Contacts typed "supplier" are skipped, so the delta stream adds no suppliers
                    // to the customer list.
                    foreach (var c in delta.Contacts.Where(c => c.Type != "supplier"))
                    {
                        peopleMap[c.Id] = c;
                        peopleChanged = true;
                    }
                    // Remove returns false for an unknown id, so deleting a contact that is not
                    // cached leaves the flag as it was; |= never clears it once set.
                    foreach (var cid in delta.Deleted.Contacts) peopleChanged |= peopleMap.Remove(cid);
                    // A deleted product removes every variation with that ProductId; ToList
                    // collects the keys first so the dictionary is not changed while it is being
                    // enumerated.
                    foreach (var pid in delta.Deleted.Products)
                        foreach (var variationId in map.Where(x => x.Value.ProductId == pid).Select(x => x.Key).ToList())
                            map.Remove(variationId);
                    // If a later page throws, nothing below runs, so the stored cursor stays put
                    // and the next refresh pulls the same pages again.
                    cursor = delta.NextCursor;
                } while (delta.HasMore);
            }

            // Items are stored sorted case-insensitively by name, so Items, Search and ByCode see
            // them in that order.
            var result = map.Values.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Store.Set(ItemsKey, result);
            Store.Set(CursorKey, new CursorBox { Value = cursor });
            if (peopleChanged) Store.Set(CustomersKey, peopleMap.Values.ToList());
            return result.Count;
        }

        // ---------- units (offline read model) ----------

        public List<UnitItem> CachedUnits => Store.Get<List<UnitItem>>("units") ?? new();

        public void SaveUnits(List<UnitItem> units) => Store.Set("units", units);

        // Service staff list cached for the sale picker.
        public List<ServiceStaffOption> CachedServiceStaff =>
            Store.Get<List<ServiceStaffOption>>("serviceStaff") ?? new();

        public void SaveServiceStaff(List<ServiceStaffOption> staff) => Store.Set("serviceStaff", staff);

        // ---------- customers (offline-capable search + quick-add) ----------

        public List<ContactItem> Customers => Store.Get<List<ContactItem>>(CustomersKey) ?? new();

        // Search the full local list. Default and inactive customers never appear;
        // phone matching ignores a leading 880 and keeps the last 10 digits.
        public static List<ContactItem> FindCustomers(IEnumerable<ContactItem> all, string? q, int limit = 40)
        {
            string text = (q ?? "").Trim();
            // Example: "+880 1712-345678" gives digits "8801712345678", the 880 is dropped to
            // "1712345678"; "01712345678" has 11 digits and is cut to the last 10, "1712345678".
            string digits = new(text.Where(char.IsDigit).ToArray());
            string phone = digits.StartsWith("880", StringComparison.Ordinal) ? digits[3..] : digits;
            if (phone.Length > 10) phone = phone[^10..];
            // An empty query matches every active, non-default customer, up to limit; phone
            // matching needs at least 3 digits, so plain text matches by name or code only.
            return all.Where(c =>
                    !c.IsDefault && c.IsActive &&
                    (text.Length == 0 ||
                     c.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     c.Code.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     (phone.Length >= 3 && (c.Phone ?? "").Contains(phone))))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .ToList();
        }

        // One-tap add at the till: reuse an existing customer on phone match, else add it
        // locally and queue a `customer.create` for the server.
        public ContactItem AddCustomer(string name, string? phone, string? address, string? bin, string actorUserId, DateTimeOffset now)
        {
            var all = Customers;
            string digits = new((phone ?? "").Where(char.IsDigit).ToArray());
            // Keeps the last 10 digits, e.g. "8801712345678" becomes "1712345678"; shorter numbers
            // are used whole.
            string last = digits.Length > 10 ? digits[^10..] : digits;

            // An empty phone makes last empty, so it never matches and a new contact is always
            // created; default customers are never reused.
            var existing = all.FirstOrDefault(c =>
                !c.IsDefault && last.Length > 0 && new string((c.Phone ?? "").Where(char.IsDigit).ToArray()).EndsWith(last, StringComparison.Ordinal));
            if (existing is not null) return existing; // one customer per real person

            // The contact id and the command id are two separate NewId calls; ContactId in the
            // payload ties the server record to this local id.
            var contact = new ContactItem { Id = NewId(now), Name = name, FirstName = name, Phone = phone ?? "" };
            contact.TaxNumber = string.IsNullOrWhiteSpace(bin) ? null : bin.Trim();
            contact.Address = string.IsNullOrWhiteSpace(address) ? null : new ContactAddress { Line1 = address.Trim() };
            // The command goes into the outbox before the local list is saved.
            Store.Enqueue(new SyncCommand
            {
                Id = NewId(now),
                Type = "customer.create",
                CreatedAt = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ActorUserId = actorUserId,
                Payload = new NewCustomerCommand
                {
                    ContactId = contact.Id,
                    FirstName = name,
                    Phone = phone ?? "",
                    TaxNumber = contact.TaxNumber,
                    Address = contact.Address ?? new ContactAddress()
                }
            });

            // all is the list read from the store at the start of this call; adding to it and
            // setting it back persists the new contact.
            all.Add(contact);
            Store.Set(CustomersKey, all);
            return contact;
        }

        // ---------- local search for the POS tiles ----------

        /// <summary>Search over name / sku / local name / barcode.</summary>
        public List<PosItem> Search(string? q, int limit = 24)
        {
            // A blank query returns nothing rather than the whole catalogue.
            q = (q ?? "").Trim();
            if (q.Length == 0) return new();

            // Ingredients are inventory, not sellables.
            var sellable = Items.Where(i => i.Type != "ingredient").ToList();

            // Exact barcode / sku first, then partial matches.
            var exact = sellable.Where(i => i.Barcodes.Contains(q) || string.Equals(i.Sku, q, StringComparison.OrdinalIgnoreCase));
            // NameLocal is compared ordinally, so that match is case-sensitive, unlike name and
            // sku.
            var partial = sellable.Where(i =>
                i.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                i.Sku.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (i.NameLocal is not null && i.NameLocal.IndexOf(q, StringComparison.Ordinal) >= 0));

            // Exact matches come first; Distinct drops the second copy of an item that matched
            // both ways, then the list is capped at limit.
            return exact.Concat(partial).Distinct().Take(limit).ToList();
        }

        /// <summary>
        /// Unlike Search, this looks at every item, ingredients included, and returns the first
        /// match in name order.
        /// </summary>
        public PosItem? ByCode(string code) =>
            Items.FirstOrDefault(i =>
                i.Barcodes.Contains(code) || string.Equals(i.Sku, code, StringComparison.OrdinalIgnoreCase));

        // ---------- settings + payment methods ----------

        public void SaveSettings(SettingsBootstrap s) => Store.Set(SettingsKey, s);
        public SettingsBootstrap? CachedSettings => Store.Get<SettingsBootstrap>(SettingsKey);
        public void SaveMethods(List<PaymentMethod> m) => Store.Set(MethodsKey, m);
        public List<PaymentMethod> CachedMethods => Store.Get<List<PaymentMethod>>(MethodsKey) ?? new();

        /// <summary>
        /// Null until RefreshPricingAsync has stored a value.
        /// </summary>
        public PricingRules? Pricing => Store.Get<PricingRules>("pricing");
        public async Task<PricingRules> RefreshPricingAsync(CancellationToken ct = default)
        {
            var p = await _api.PricingAsync(ct).ConfigureAwait(false);
            Store.Set("pricing", p);
            return p;
        }

        // ---------- offline shift roster ----------

        public async Task<PosRoster> RefreshRosterAsync(CancellationToken ct = default)
        {
            var r = await _api.PosRosterAsync(ct).ConfigureAwait(false);
            Store.Set(RosterKey, r);
            return r;
        }

        public PosRoster? Roster => Store.Get<PosRoster>(RosterKey);

        /// <summary>
        /// Returns null when there is no roster, the roster has expired, the user is unknown or the
        /// pin does not verify; an ExpiresAt that fails to parse is treated as not expired.
        /// </summary>
        public PosRosterUser? VerifyPin(string userId, string pin, DateTimeOffset now)
        {
            var roster = Roster;
            if (roster is null) return null;
            if (DateTimeOffset.TryParse(roster.ExpiresAt, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exp) && now > exp) return null;
            var u = roster.Users.FirstOrDefault(x => x.Id == userId);
            return u is not null && PinVerifier.Verify(pin, u.Pin) ? u : null;
        }

        /// <summary>Keep a pool of server-issued receipt numbers topped up for this device.</summary>
        public async Task EnsureNumbersAsync(string deviceId, int min = 30, int lease = 100, CancellationToken ct = default)
        {
            // With the defaults, 30 or more numbers left means no network call; 29 left leases a
            // block of 100.
            if (Store.NumbersLeft() >= min) return;
            var block = await _api.NumberBlockAsync(deviceId, lease, ct).ConfigureAwait(false);
            Store.AddBlock(block);
        }

        // ---------- offline sale: queue without touching the network ----------

        public SyncCommand QueueSale(SaleCreate sale, string clientTotal, string actorUserId, DateTimeOffset now)
        {
            // The queued sale copies the request fields and adds a locally generated SaleId, a
            // number taken from the pool and the client-side total string.
            var snap = new OfflineSale
            {
                SaleId = NewId(now),
                Number = Store.TakeNumber(),
                ClientTotal = clientTotal,
                DocType = sale.DocType,
                Status = sale.Status,
                Channel = sale.Channel,
                CustomerId = sale.CustomerId,
                WarehouseId = sale.WarehouseId,
                Lines = sale.Lines,
                Discount = sale.Discount,
                ShippingCharge = sale.ShippingCharge,
                Payments = sale.Payments
            };
            // CreatedAt uses the same UTC millisecond format as the customer.create command.
            var cmd = new SyncCommand
            {
                Id = NewId(now),
                Type = "sale.create",
                CreatedAt = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ActorUserId = actorUserId,
                Payload = snap
            };
            Store.Enqueue(cmd);
            return cmd;
        }

        public int Pending => Store.PendingCount();

        /// <summary>Replay queued commands in order. Safe to call repeatedly; reentrant-guarded.</summary>
        public async Task<FlushResult> FlushAsync(CancellationToken ct = default)
        {
            var result = new FlushResult();
            // A false result means another flush holds the lock; this call then reports only the
            // pending count.
            if (!await _flushLock.WaitAsync(0, ct).ConfigureAwait(false))
            {
                result.Pending = Pending;
                return result;
            }
            try
            {
                while (true)
                {
                    // Takes up to 50 entries still marked "pending"; each loop reads the store
                    // again, so the next batch reflects results marked in the previous round.
                    var batch = Store.Outbox("pending", 50);
                    if (batch.Count == 0) break;

                    // The JSON stored at enqueue time is sent unchanged through
                    // RawCommandConverter.
                    var commands = batch
                        .Select(e => new RawCommand(e.Json)) // re-embed as the original JSON
                        .ToList();
                    // Attempts are marked before sending, so a batch that fails offline still
                    // counts as tried.
                    foreach (var e in batch) Store.MarkAttempt(e.Id);

                    SyncPushResponse response;
                    try
                    {
                        response = await _api.SendAsync<SyncPushResponse>(
                            HttpMethod.Post, "sync/push", new RawPush(commands), true, ct).ConfigureAwait(false);
                    }
                    catch (Exception e) when (IsOffline(e))
                    {
                        // Breaking leaves the remaining entries pending for the next flush; other
                        // exceptions propagate to the caller.
                        result.Offline = true; // still disconnected: try again later
                        break;
                    }

                    // Any status other than "rejected" is counted as applied.
                    foreach (var r in response.Results)
                    {
                        Store.MarkResult(r);
                        if (r.Status == "rejected") result.Rejected++;
                        else result.Applied++;
                    }
                    // With no results, the same pending batch would be fetched again on every pass
                    // without end.
                    if (response.Results.Count == 0) break; // defensive: no progress -> stop
                }
            }
            finally
            {
                // Released in finally so an exception that propagates does not leave the lock held
                // and block every later flush.
                _flushLock.Release();
            }
            result.Pending = Pending;
            return result;
        }

        // ---------- helpers ----------

        /// <summary>UUIDv7: the 48-bit timestamp prefix gives ids a natural sort order.</summary>
        public static string NewId(DateTimeOffset now)
        {
            // Bytes from a random Guid supply the non-time bits of the id.
            var rnd = Guid.NewGuid().ToByteArray();
            var bytes = new byte[16];
            long ms;
            lock (IdLock) // strictly increasing even within one millisecond
            {
                // Example: two calls in millisecond 1000 get 1000 and 1001; a clock that moves
                // backwards also gets the last value plus one.
                ms = Math.Max(now.ToUnixTimeMilliseconds(), _lastIdMs + 1);
                _lastIdMs = ms;
            }
            // The 48-bit millisecond value is written big-endian into bytes 0 to 5, so hex string
            // order follows time order.
            for (int i = 0; i < 6; i++) bytes[i] = (byte)(ms >> (8 * (5 - i)));
            // The high nibble 7 marks UUID version 7, keeping four random bits below it.
            bytes[6] = (byte)(0x70 | (rnd[0] & 0x0F));
            bytes[7] = rnd[1];
            // The top two bits 10 mark the standard UUID variant, keeping six random bits.
            bytes[8] = (byte)(0x80 | (rnd[2] & 0x3F));
            for (int i = 9; i < 16; i++) bytes[i] = rnd[i - 6];

            // Hex without dashes, then regrouped as 8-4-4-4-12 characters.
            var h = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            return h[..8] + "-" + h[8..12] + "-" + h[12..16] + "-" + h[16..20] + "-" + h[20..];
        }

        /// <summary>
        /// Payload of a customer.create command; Type is always "customer", and Address is never
        /// null because AddCustomer substitutes an empty address.
        /// </summary>
        sealed class NewCustomerCommand
        {
            public string? TaxNumber { get; set; }
            public string ContactId { get; set; } = "";
            public string Type { get; set; } = "customer";
            public string FirstName { get; set; } = "";
            public string Phone { get; set; } = "";
            public ContactAddress Address { get; set; } = new();
        }

        /// <summary>
        /// Wraps the cursor so it can be stored as an object under CursorKey.
        /// </summary>
        sealed class CursorBox
        {
            public long Value { get; set; }
        }

        /// <summary>
        /// The attribute makes the serializer write the stored JSON in place of this object.
        /// </summary>
        [JsonConverter(typeof(RawCommandConverter))]
        sealed class RawCommand
        {
            public RawCommand(string json) => Json = json;
            public string Json { get; }
        }

        /// <summary>
        /// Request body for sync/push: a single object holding the list of raw commands.
        /// </summary>
        sealed class RawPush
        {
            public RawPush(List<RawCommand> commands) => Commands = commands;
            public List<RawCommand> Commands { get; }
        }

        // Splices pre-serialised outbox JSON back in instead of re-encoding the original
        // objects, so the server receives each command as it was queued.
        sealed class RawCommandConverter : JsonConverter<RawCommand>
        {
            /// <summary>
            /// Only writing is needed; reading a RawCommand throws.
            /// </summary>
            public override RawCommand Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => throw new NotSupportedException();

            public override void Write(Utf8JsonWriter writer, RawCommand value, JsonSerializerOptions options)
            {
                // Parsing checks that the stored text is well-formed JSON before it is copied into
                // the request; malformed text throws a JsonException during serialisation.
                using var doc = JsonDocument.Parse(value.Json);
                doc.RootElement.WriteTo(writer);
            }
        }
    }
}
