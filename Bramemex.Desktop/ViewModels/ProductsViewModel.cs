using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Money;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>Back office only — create, view and EDIT products on line. Edits go up directly,
/// optimistic: the server applies them only against the version this till last saw, so two
/// people editing the same product never overwrite each other silently.</summary>
public sealed partial class ProductsViewModel : ViewModelBase
{
    private readonly Services.AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    private readonly Func<decimal, string> _money;

    private CancellationTokenSource? _searchCts;
    private string? _cursor;
    // A reload takes a new generation, so a page still on its way for the old search is dropped.
    private int _listGeneration;

    [ObservableProperty] private string? _search;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private ProductRow? _selected;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    public ObservableCollection<ProductRow> Rows { get; } = new();
    public ObservableCollection<UnitItem> Units { get; } = new();
    public ObservableCollection<CategoryItem> Categories { get; } = new();
    public ObservableCollection<BrandItem> Brands { get; } = new();
    public ObservableCollection<TaxRateItem> TaxRates { get; } = new();

    public ProductsViewModel(Services.AppServices app, MainWindowViewModel shell,
                             TillProfile access, Func<decimal, string> money)
    {
        _app = app; _shell = shell; _access = access; _money = money;
    }

    public bool CanCreate => _access.Can("products.create");
    public bool CanUpdate => _access.Can("products.update");
    public bool CanSeeCost => _access.Can("products.view_purchase_price");
    public bool IsEmpty => !Loading && Rows.Count == 0;

    public async Task LoadAsync()
    {
        try
        {
            var units = ManageApi.UnitsAsync(_app.Api);
            var cats = ManageApi.CategoriesAsync(_app.Api);
            var brands = ManageApi.BrandsAsync(_app.Api);
            var taxes = ManageApi.TaxRatesAsync(_app.Api);
            // The four lookups run in parallel. The collections are cleared only after all four
            // succeed, so on any failure the editor keeps the lists it had before.
            await Task.WhenAll(units, cats, brands, taxes);
            Brands.Clear();
            foreach (var b in brands.Result.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)) Brands.Add(b);
            TaxRates.Clear();
            // Only active tax rates are offered. A product whose tax is inactive opens with no tax
            // selected.
            foreach (var t in taxes.Result.Where(t => t.IsActive)) TaxRates.Add(t);
            Units.Clear();
            foreach (var u in units.Result) Units.Add(u);
            Categories.Clear();
            foreach (var c in cats.Result.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)) Categories.Add(c);
        }
        catch (Exception e) { Fail(e); }
        // Units/categories are a convenience for the editor — failure does not blank the page.
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The cursor is reset before clearing, so the next fetch starts from the first page of the
        // current search.
        _cursor = null;
        // "Load more" hides until the new first page is back, so it cannot fetch that page twice.
        HasMore = false;
        Rows.Clear();
        _listGeneration++;
        await LoadPageAsync();
    }

    [RelayCommand] private Task LoadMoreAsync() => LoadPageAsync();

    private async Task LoadPageAsync()
    {
        var gen = _listGeneration;
        Loading = true;
        // IsEmpty is computed from Loading and Rows, so it has to be raised by hand whenever
        // either changes.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var page = await ManageApi.ProductsAsync(_app.Api,
                string.IsNullOrWhiteSpace(Search) ? null : Search.Trim(), _cursor, 50);
            if (gen != _listGeneration) return;
            foreach (var p in page.Data)
            {
                // The row shows a range when variations differ. For example, lo 100 and hi 120
                // give "100 – 120" in the shop's money format, while equal values give one price.
                var lo = Dec.Parse(p.MinPriceIncTax);
                var hi = Dec.Parse(p.MaxPriceIncTax);
                Rows.Add(new ProductRow(p, lo == hi ? _money(lo) : _money(lo) + " – " + _money(hi)));
            }
            // A null cursor means the last page has been read, and that turns Load more off.
            _cursor = page.NextCursor;
            HasMore = _cursor != null;
        }
        catch (Exception e) { if (gen == _listGeneration) Fail(e); }
        finally { if (gen == _listGeneration) { Loading = false; OnPropertyChanged(nameof(IsEmpty)); } }
    }

    partial void OnSearchChanged(string value)
    {
        // Each keystroke cancels the previous timer, so only the last change in a 300 ms pause
        // triggers a reload.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        // The continuation runs on the thread pool, so the reload is posted back to the UI thread
        // because it touches the bound Rows collection.
        _ = Task.Delay(300, cts.Token).ContinueWith(
            t => { if (!t.IsCanceled) Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = ReloadAsync()); },
            TaskScheduler.Default);
    }

    // ---- Editor. The product detail carries the editable variation; one route, one gesture. ----

    // Only the newest pick's answer is shown. Picking B before A has answered cancels nothing,
    // so without this A's answer could land last and paint the wrong product into the editor.
    private int _editorGeneration;
    private ProductDetail? _editing;

    [ObservableProperty] private bool _editorOpen;
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _editable;
    [ObservableProperty] private string _editorTitle = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _nameLocal;
    [ObservableProperty] private string _sellPrice = "";
    [ObservableProperty] private string? _purchasePrice;
    [ObservableProperty] private string? _barcode;
    [ObservableProperty] private UnitItem? _unit;
    [ObservableProperty] private CategoryItem? _category;
    [ObservableProperty] private BrandItem? _brand;
    [ObservableProperty] private TaxRateItem? _taxRate;
    [ObservableProperty] private string? _newBrand;
    [ObservableProperty] private bool _manageStock = true;
    [ObservableProperty] private string? _editorError;
    /// <summary>
    /// While Busy, Save cannot execute, so a second click cannot send a duplicate create or update.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _busy;
    [ObservableProperty] private bool _detailLoading;

    partial void OnSelectedChanged(ProductRow? value)
    {
        if (value != null) _ = OpenAsync(value.Item.Id);
    }

    /// <summary>Opens a product for editing. Only a single, single-variation product is editable
    /// on line — anything more has a recipe or a variation set the form cannot express whole.</summary>
    private async Task OpenAsync(string id)
    {
        // Each open takes a new generation number. The catch and finally blocks act only while
        // that number is still the newest, so an older pick cannot show an error or clear the
        // spinner for a newer one.
        var gen = ++_editorGeneration;
        DetailLoading = true; // the rows include no cost price — open it to read it
        try
        {
            var p = await ManageApi.ProductAsync(_app.Api, id);
            // A newer pick, New or Save has started since this request went out, so this answer is
            // dropped.
            if (gen != _editorGeneration) return;
            ShowDetail(p);
        }
        catch (Exception e) { if (gen == _editorGeneration) Fail(e); }
        finally { if (gen == _editorGeneration) DetailLoading = false; }
    }

    private void ShowDetail(ProductDetail p)
    {
        _editing = p;
        // The first active variation is preferred, with the first of any kind as a fallback. With
        // none at all, v is null and the form opens read-only.
        var v = p.Variations.FirstOrDefault(x => x.IsActive) ?? p.Variations.FirstOrDefault();
        IsNew = false;
        // Editing needs the update permission, a "single" product and at least one variation.
        Editable = CanUpdate && p.Type == "single" && v != null;
        EditorTitle = p.Name;
        Name = p.Name;
        NameLocal = p.NameLocal;
        // Tax is INCLUDED in what we take, so the number an owner typed and the number on their
        // menu are the same both ways; the API's three-decimal store is never shown here.
        SellPrice = Plain(v?.SellPriceIncTax);
        // Without the cost permission the field is null rather than empty, so no cost is shown or
        // sent.
        PurchasePrice = CanSeeCost ? Plain(v?.PurchasePriceIncTax) : null;
        Barcode = v?.Barcodes.FirstOrDefault();
        Unit = Units.FirstOrDefault(u => u.Id == p.UnitId);
        Category = Categories.FirstOrDefault(c => c.Id == p.CategoryId);
        Brand = Brands.FirstOrDefault(b => b.Id == p.BrandId);
        TaxRate = TaxRates.FirstOrDefault(t => t.Id == p.TaxId);
        NewBrand = null;
        ManageStock = p.ManageStock; // mirror the product — do not flip it on every save
        EditorError = p.Type == "single" ? null
            : "Products with variations or combo items are edited in the back office.";
        EditorOpen = true;
    }

    /// <summary>"1234.5" for the fields, two decimals at most — never the raw decimal.</summary>
    private static string? Plain(string? v) => v == null ? "" : Dec.Parse(v).ToString("0.##", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void New()
    {
        if (!CanCreate) return;
        // Bumping the generation makes any open still in flight discard its answer instead of
        // overwriting this blank form.
        _editorGeneration++;
        DetailLoading = false;
        _editing = null;
        Selected = null;
        IsNew = true;
        Editable = true;
        EditorTitle = "New product";
        Name = "";
        NameLocal = null;
        SellPrice = "";
        PurchasePrice = CanSeeCost ? "" : null;
        Barcode = null;
        // The unit defaults to "pc", then to the first unit. If no units loaded it stays null and
        // Validate blocks the save.
        Unit = Units.FirstOrDefault(u => u.ShortName == "pc") ?? Units.FirstOrDefault();
        Category = null;
        Brand = null;
        TaxRate = null;
        NewBrand = null;
        ManageStock = true;
        EditorError = null;
        EditorOpen = true;
    }

    [RelayCommand] private void CloseEditor()
    {
        EditorOpen = false;
        Selected = null;
    }

    private bool CanSave() => !Busy;

    /// <summary>First problem with the form, else null. Mirrored by the server, which has the
    /// final word — this is here so the common mistakes never cost a round-trip.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Enter the product name.";
        // Parsing is invariant. A dot is the decimal point and commas are taken as thousands
        // separators, so "1,250" reads as 1250. Zero is allowed and negatives are refused.
        if (!decimal.TryParse(SellPrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var sell) || sell < 0)
            return "Enter the selling price, e.g. 120 or 99.50.";
        if (!string.IsNullOrWhiteSpace(PurchasePrice) &&
            (!decimal.TryParse(PurchasePrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var cost) || cost < 0))
            return "The cost price must be a number.";
        if (Unit == null) return "Choose a unit.";
        var code = (Barcode ?? "").Trim();
        // A barcode may be up to 64 characters with no whitespace anywhere. Blank means no
        // barcode.
        if (code.Length > 0 && (code.Length > 64 || code.Any(char.IsWhiteSpace)))
            return "The barcode cannot contain spaces.";
        return null;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        EditorError = Validate();
        if (EditorError != null) return;
        // A save makes any pending open stale, so it cannot repaint the editor after the saved
        // detail is shown.
        _editorGeneration++;   // a save reopening the detail is not a race we mean to referee
        DetailLoading = false;

        Busy = true;
        try
        {
            // At most one barcode is sent, trimmed. An empty array clears the barcodes on the
            // chosen variation.
            var barcodes = string.IsNullOrWhiteSpace(Barcode) ? Array.Empty<string>() : new[] { Barcode.Trim() };
            // Validate accepted "1,250"; the amounts go out as plain invariant numbers ("1250").
            var sell = decimal.Parse(SellPrice, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            var cost = string.IsNullOrWhiteSpace(PurchasePrice) ? null
                : decimal.Parse(PurchasePrice, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            ProductDetail saved;
            try
            {
                if (IsNew)
                    saved = await ManageApi.CreateProductAsync(_app.Api,
                        new
                        {
                            type = "single", name = Name.Trim(),
                            nameLocal = string.IsNullOrWhiteSpace(NameLocal) ? null : NameLocal.Trim(),
                            unitId = Unit!.Id, categoryId = Category?.Id, brandId = Brand?.Id, taxId = TaxRate?.Id,
                            manageStock = ManageStock,
                            variations = new[] { new { sellPriceIncTax = sell, purchasePriceIncTax = cost ?? "0", isActive = true, barcodes } },
                        });
                else
                {
                    // The variation out as it came in, only its money and barcode changed —
                    // its id and version travel back so the server edits instead of replacing
                    // the row (which would orphan every sale line that points at it).
                    var p = _editing!;
                    var v = p.Variations.FirstOrDefault(x => x.IsActive) ?? p.Variations.First(); // the one ShowDetail put in the form
                    // The other variations go back with their own prices as stored. A blank or
                    // hidden cost field keeps the chosen variation's existing cost, unrounded,
                    // instead of zeroing it.
                    var vars = p.Variations.Select(x => x.Id == v.Id
                        ? x.ToInput(sell, cost, barcodes, true)
                        : x.ToInput()).ToArray();
                    saved = await ManageApi.UpdateProductAsync(_app.Api, p.Id, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["name"] = Name.Trim(),
                        ["nameLocal"] = string.IsNullOrWhiteSpace(NameLocal) ? null : NameLocal.Trim(),
                        ["unitId"] = Unit!.Id, ["categoryId"] = Category?.Id,
                        ["brandId"] = Brand?.Id, ["taxId"] = TaxRate?.Id,
                        ["manageStock"] = ManageStock,
                        ["variations"] = vars,
                    }, p.Version);
                }
            }
            catch (ApiException e) when (e.Status == 409)
            {
                // The reload replaces the form with the server's current values and version. What
                // the user typed is discarded, and the next save goes against the new version.
                if (_editing != null) await OpenAsync(_editing.Id);
                EditorError = "Someone else changed this product just now. It has been reloaded — make your change again.";
                return;
            }
            catch (ApiException e)
            {
                // A 403 gets its own wording. Other API errors show the message followed by each
                // field error, separated by semicolons.
                EditorError = e.Status == 403 ? "Your role does not allow changing products."
                    : e.Message + (e.Errors.Count > 0 ? " — " + string.Join("; ", e.Errors.Select(x => x.Message)) : "");
                return;
            }
            catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                EditorError = "No internet connection. Products can only be changed online.";
                return;
            }

            // Showing the server's copy picks up the new version, so the next save is not refused
            // as a conflict.
            ShowDetail(saved); // stay on it — typo in the barcode and the next save is one keystroke from here
            MessageIsError = false;
            Message = saved.Name + " saved.";
            _shell.ShowToast(saved.Name + " saved.");
            // The list reload restarts at the first page, so paging and scroll position are lost.
            await ReloadAsync();                                        // the list shows the new price
            // This runs without waiting and is skipped when there is no sync service.
            _ = _app.Sync?.RefreshCatalogAsync();                       // the till finds it on the next scan
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task AddBrandAsync()
    {
        var name = (NewBrand ?? "").Trim();
        if (name.Length == 0 || !CanCreate) return;
        // A name that matches an existing brand, ignoring case, selects that brand instead of
        // creating a duplicate on the server.
        var existing = Brands.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null) { Brand = existing; NewBrand = null; return; }
        try
        {
            var b = await ManageApi.CreateBrandAsync(_app.Api, name);
            Brands.Add(b);
            Brand = b;
            NewBrand = null;
        }
        catch (Exception e) { EditorError = e is ApiException a && a.Status == 403 ? "Your role does not allow adding brands." : e.Message; }
    }

    private void Fail(Exception e)
    {
        // An expired session or a required upgrade is handed to the shell. Every other failure
        // goes to the page message, and any non-API exception is reported as offline.
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        Message = e is ApiException a
            ? (a.Status == 403 ? "Your role does not allow viewing products." : a.Message)
            : "No internet connection.";
    }
}
