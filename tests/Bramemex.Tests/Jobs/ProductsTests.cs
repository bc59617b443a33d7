/*
 * Drives the products and stock pages through their view models against an in-process server,
 * whose shop data each test seeds or inspects under till.State.Gate. Each test opens a till, signs
 * in, opens a page by its route, and polls with Till.Until until the asynchronous loads settle. It
 * then checks both what the page shows and the stored shop records. The helpers at the end select
 * rows, look up variation ids and seed extra one-variation products, so paging past the first
 * fifty rows can be exercised.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;
using Bramemex.Server;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Products and stock (issue 11).</summary>
public class ProductsTests
{
    /// <summary>
    /// Fifty seeded biscuits plus the shop's five own products make 55 rows, so the first page of
    /// 50 leaves exactly one Load more step, after which HasMore must be false.
    /// </summary>
    [AvaloniaFact]
    public async Task Products_list_searches_and_loads_more()
    {
        await using var till = await Till.OpenAsync();
        // Seeding happens under the gate and before sign-in, so the server never reads a
        // half-added product and the first page already includes the biscuits.
        lock (till.State.Gate) for (var i = 0; i < 50; i++) Biscuit(till.State, i);
        await till.SignInOwnerAsync();
        var products = till.Open<ProductsViewModel>("products");
        // Loading must also be false, otherwise the count could be read while a page is still
        // being applied.
        await Till.Until(() => products.Rows.Count == 50 && !products.Loading);

        Assert.True(products.HasMore);
        await products.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(55, products.Rows.Count);
        Assert.False(products.HasMore);

        products.Search = "2000000000039"; // the soap's barcode
        await Till.Until(() => products.Rows.Count == 1 && !products.Loading);
        // The expected price goes through the till's own money formatter, so the check follows the
        // shop's currency format rather than a fixed string.
        Assert.Equal(("Soap Bar", till.Shell.Pos!.Money(45m)), (products.Rows[0].Name, products.Rows[0].PriceText));

        // A search typed while the last one's page is still on its way shows only its own rows:
        // the stand-in answers neither until both have cleared the list.
        var clears = 0;
        // Counts Reset events: each new search clears the list once before its page arrives, so
        // the count tells how many searches have started.
        products.Rows.CollectionChanged += (_, e) => clears += e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset ? 1 : 0;
        using var answer = new ManualResetEventSlim();
        // Holding the gate on a pool thread keeps the server from answering either search until
        // answer is set.
        var held = Task.Run(() => { lock (till.State.Gate) answer.Wait(); });
        products.Search = "rice";
        await Till.Until(() => clears == 1);
        products.Search = "biscuit";
        await Till.Until(() => clears == 2);
        // Both replies can now arrive; the check below expects only the later search's 50 biscuit
        // rows, with no rice row mixed in.
        answer.Set();
        await held;
        await Till.Until(() => products.Rows.Count > 0 && !products.Loading);
        Assert.Equal((50, 50), (products.Rows.Count, products.Rows.Count(r => r.Name.StartsWith("Biscuit"))));
    }

    /// <summary>
    /// A simple product opens with its detail filled in. A product with variations opens read-only,
    /// with the reason in EditorError.
    /// </summary>
    [AvaloniaFact]
    public async Task A_product_opens_with_its_detail_and_cost_and_closes()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var products = await OpenAsync(till, "Soybean Oil 1L");

        Assert.True(products.Editable);
        Assert.Equal(("Soybean Oil 1L", "185", "160", "2000000000022"), (products.Name, products.SellPrice, products.PurchasePrice, products.Barcode));
        Assert.Equal(("pc", "Groceries", "VAT 5%"), (products.Unit?.ShortName, products.Category?.Name, products.TaxRate?.Name));

        // Closing the editor must also clear the selected row.
        products.CloseEditorCommand.Execute(null);
        Assert.False(products.EditorOpen);
        Assert.Null(products.Selected);

        await Select(products, "T-Shirt");
        Assert.False(products.Editable);
        Assert.Equal("Products with variations or combo items are edited in the back office.", products.EditorError);
    }

    /// <summary>
    /// A brand is added to the shop before sign-in so the brand picker is not empty. The sync cache
    /// must be filled before the page opens so the last check can see the new item arrive through
    /// it.
    /// </summary>
    [AvaloniaFact]
    public async Task A_new_product_is_saved_with_unit_category_brand_and_tax_and_reaches_sell()
    {
        await using var till = await Till.OpenAsync();
        lock (till.State.Gate) till.State.Shop.Brands.Add(new BrandItem { Id = "brand_pran", Name = "Pran" });
        await till.SignInOwnerAsync();
        await Till.Until(() => till.App.Sync?.Items.Count > 0);
        var products = till.Open<ProductsViewModel>("products");
        await Till.Until(() => products.Rows.Count > 0 && products.Brands.Count > 0);

        // Prices are typed with a thousands separator: "1,250" must be stored as 1250.00 and
        // "1,000" as 1000.00.
        products.NewCommand.Execute(null);
        (products.Name, products.NameLocal, products.SellPrice, products.PurchasePrice, products.Barcode) = ("Chanachur", "চানাচুর", "1,250", "1,000", "2000000000991");
        (products.Unit, products.Category) = (products.Units.Single(u => u.ShortName == "box"), products.Categories.Single());
        (products.Brand, products.TaxRate) = (products.Brands.Single(), products.TaxRates.Single());
        await products.SaveCommand.ExecuteAsync(null);

        Assert.Null(products.EditorError);
        Assert.False(products.IsNew);
        Assert.Equal("Chanachur saved.", products.Message);
        Assert.Contains(products.Rows, r => r.Name == "Chanachur");
        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            var p = t.Products.Single(x => x.Detail.Name == "Chanachur").Detail;
            // Unit, category and tax are checked by resolving the stored ids back to their names;
            // a new product is expected to have ManageStock on.
            Assert.Equal(("চানাচুর", "box", "Groceries", "brand_pran", "VAT 5%", true),
                (p.NameLocal, t.Units.Single(u => u.Id == p.UnitId).ShortName, t.Categories.Single(c => c.Id == p.CategoryId).Name, p.BrandId, t.Taxes.Single(x => x.Id == p.TaxId).Name, p.ManageStock));
            // A new product gets exactly one variation, which carries both prices and the single
            // barcode.
            var v = Assert.Single(p.Variations);
            Assert.Equal(("1250.00", "1000.00", "2000000000991"), (v.SellPriceIncTax, v.PurchasePriceIncTax, Assert.Single(v.Barcodes)));
        }
        // The saved product must reach the till's local catalogue, where a lowercase search finds
        // it by name.
        await Till.Until(() => till.App.Sync!.Search("chanachur").Any(i => i.SellPriceIncTax == "1250.00"));
    }

    /// <summary>
    /// Edits the rice product. Its version goes from 1 to 2, the sell price "99.5" is stored as
    /// 99.50, the untouched purchase price stays 80.00, and an empty barcode field removes the
    /// barcode.
    /// </summary>
    [AvaloniaFact]
    public async Task An_edit_is_saved_against_its_version_and_reaches_sell()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await Till.Until(() => till.App.Sync?.Items.Count > 0);
        var products = await OpenAsync(till, "Rice 1kg");

        (products.Name, products.SellPrice, products.Barcode) = ("Rice 1kg Miniket", "99.5", "");
        await products.SaveCommand.ExecuteAsync(null);

        Assert.Null(products.EditorError);
        lock (till.State.Gate)
        {
            var p = till.State.Shop.Products.Single(x => x.Detail.Sku == "RICE-1KG").Detail;
            Assert.Equal(("Rice 1kg Miniket", 2, "99.50", "80.00", 0), (p.Name, p.Version, p.Variations[0].SellPriceIncTax, p.Variations[0].PurchasePriceIncTax, p.Variations[0].Barcodes.Count));
        }
        Assert.Contains(products.Rows, r => r.Name == "Rice 1kg Miniket");
        // The renamed item must reach the local catalogue under its new name and price.
        await Till.Until(() => till.App.Sync!.Search("miniket").Any(i => i.SellPriceIncTax == "99.50"));
    }

    /// <summary>
    /// Simulates a change made elsewhere by renaming the product and bumping its stored version
    /// while the editor still holds version 1.
    /// </summary>
    [AvaloniaFact]
    public async Task A_stale_edit_shows_the_message_and_reloads()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var products = await OpenAsync(till, "Rice 1kg");
        lock (till.State.Gate)
        {
            var p = till.State.Shop.Products.Single(x => x.Detail.Sku == "RICE-1KG").Detail;
            (p.Name, p.Version) = ("Rice 1kg (changed elsewhere)", 2);
        }

        products.SellPrice = "120";
        // The save carries the editor's old version, so it is refused. The editor reloads the
        // stored name and the unchanged sell price 95, dropping the typed 120.
        await products.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Someone else changed this product just now. It has been reloaded — make your change again.", products.EditorError);
        Assert.Equal(("Rice 1kg (changed elsewhere)", "95"), (products.Name, products.SellPrice));
        // After the reload the editor holds version 2, so the same change now saves.
        products.SellPrice = "120";
        await products.SaveCommand.ExecuteAsync(null);
        Assert.Null(products.EditorError);
        lock (till.State.Gate) Assert.Equal("120.00", till.State.Shop.Products.Single(x => x.Detail.Sku == "RICE-1KG").Detail.Variations[0].SellPriceIncTax);
    }

    /// <summary>
    /// Saving must still work when the product's only variation is inactive; the new sell price
    /// lands on that variation.
    /// </summary>
    [AvaloniaFact]
    public async Task A_product_whose_only_variation_is_inactive_still_saves()
    {
        await using var till = await Till.OpenAsync();
        lock (till.State.Gate) till.State.Shop.Products.Single(x => x.Detail.Sku == "SOAP").Detail.Variations[0].IsActive = false;
        await till.SignInOwnerAsync();
        var products = await OpenAsync(till, "Soap Bar");

        products.SellPrice = "50";
        await products.SaveCommand.ExecuteAsync(null);

        Assert.Null(products.EditorError);
        lock (till.State.Gate) Assert.Equal("50.00", till.State.Shop.Products.Single(x => x.Detail.Sku == "SOAP").Detail.Variations[0].SellPriceIncTax);
    }

    [AvaloniaFact]
    public async Task A_brand_is_quick_added_once_and_picked()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var products = till.Open<ProductsViewModel>("products");
        await Till.Until(() => products.Rows.Count > 0);
        products.NewCommand.Execute(null);

        // The typed name is trimmed before it is added; the new brand is picked and the input is
        // cleared.
        products.NewBrand = " Fresh ";
        await products.AddBrandCommand.ExecuteAsync(null);
        Assert.Equal(("Fresh", null), (products.Brand?.Name, products.NewBrand));
        products.Brand = null;
        // A second add that differs only in case reuses the existing brand, so the shop still
        // holds exactly one.
        products.NewBrand = "fresh";
        await products.AddBrandCommand.ExecuteAsync(null);

        Assert.Equal("Fresh", products.Brand?.Name);
        lock (till.State.Gate) Assert.Equal(products.Brand!.Id, till.State.Shop.Brands.Single().Id);
    }

    [AvaloniaFact]
    public async Task Stock_shows_summary_cards_and_filters_searches_and_loads_more()
    {
        await using var till = await Till.OpenAsync();
        lock (till.State.Gate)
        {
            for (var i = 0; i < 50; i++) Biscuit(till.State, i);
            var t = till.State.Shop;
            // Moving the oil's 24 units out makes it the one out-of-stock row; the phone's 3
            // pieces make it the one low row.
            t.MoveStock(t.Warehouses[0].Id, Variation(till, "OIL-1L"), -24);
        }
        await till.SignInOwnerAsync();
        await Till.Until(() => till.App.Settings.WarehouseId != null);
        var stock = till.Open<StockViewModel>("stock");
        // SkuCount shows "–" until the summary arrives, so this wait covers both the first page
        // and the cards.
        await Till.Until(() => stock.Rows.Count == 50 && stock.SkuCount != "–");

        var money = till.Shell.Pos!.Money;
        // Rice 40 × 80, soap 144 × 35, phone 3 × 11904.76 (its cost less VAT), shirts 30 × 200, biscuits 50 × 1 × 10
        Assert.Equal(("57", money(50454.28m), "1", "1"), (stock.SkuCount, stock.StockValue, stock.LowCount, stock.OutCount));
        // The 57 SKUs are the 50 biscuits plus the seven seeded variations, so a single Load more
        // brings in the remaining rows.
        await stock.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(57, stock.Rows.Count);
        Assert.False(stock.HasMore);

        stock.Filter = "Low";
        await Till.Until(() => !stock.Loading && stock.Rows.Count == 1);
        Assert.Equal(("Phone X1", "3 pc", true), (stock.Rows[0].Name, stock.Rows[0].QtyText, stock.Rows[0].IsLow));
        stock.Filter = "Out of stock";
        await Till.Until(() => !stock.Loading && stock.Rows.Count == 1 && stock.Rows[0].IsOut);
        Assert.Equal("Soybean Oil 1L", stock.Rows[0].Name);
        stock.Filter = "Low"; // its page is still on its way when the next filter is picked
        stock.Filter = "Out of stock";
        // Only the last picked filter's rows may remain: one out-of-stock row and nothing from the
        // earlier Low request.
        await Till.Until(() => !stock.Loading && stock.Rows.Count > 0);
        Assert.Equal("Soybean Oil 1L", Assert.Single(stock.Rows).Name);
        // The filter goes back to All first so the SKU search is not narrowed by stock level; the
        // lowercase term must still match the SKU.
        stock.Filter = "All";
        stock.Search = "tshirt-m";
        await Till.Until(() => !stock.Loading && stock.Rows.Count == 1 && stock.Rows[0].Sku == "TSHIRT-M");
        Assert.Equal(("T-Shirt (M)", "10 pc"), (stock.Rows[0].Name, stock.Rows[0].QtyText));
    }

    /// <summary>
    /// Adds 1,250 found rice and removes 2 damaged. Each adjustment's value is quantity times the
    /// 80 cost: 1250 × 80 = 100000 and −2 × 80 = −160.
    /// </summary>
    [AvaloniaFact]
    public async Task Stock_is_adjusted_up_and_down_with_a_reason_and_note()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        await Till.Until(() => till.App.Settings.WarehouseId != null);
        var stock = till.Open<StockViewModel>("stock");
        await Till.Until(() => stock.Rows.Count > 0);
        var rice = Variation(till, "RICE-1KG");

        await AdjustAsync(stock, "Rice 1kg", add: true, "1,250", "found", "Found in the back room");
        await AdjustAsync(stock, "Rice 1kg", add: false, "2", "damage", "Torn bags");

        lock (till.State.Gate)
        {
            var t = till.State.Shop;
            Assert.Equal(1288m, t.StockOf(t.Warehouses[0].Id, rice)); // 40 + 1250 − 2
            Assert.Equal([("found", "Found in the back room", 100000m), ("damage", "Torn bags", -160m)],
                t.Adjustments.Select(a => (a.Reason, a.Note, a.Value)));
        }
        // The list row shows the new quantity, and the toast for the last adjustment carries its
        // reference.
        Assert.Equal("1288 pc", stock.Rows.Single(r => r.Name == "Rice 1kg").QtyText);
        Assert.StartsWith("Stock removed for Rice 1kg (ADJ", till.Shell.Toast);
    }

    /// <summary>
    /// Selects the named row, then lays out a real StockView in a 1366 × 768 window. It checks that
    /// the adjust card, found as the only 380-wide Border, is visible and that its right edge falls
    /// inside the window. Only then is the adjustment entered and saved.
    /// </summary>
    private static async Task AdjustAsync(StockViewModel stock, string name, bool add, string qty, string reason, string note)
    {
        await Till.Until(() => !stock.Loading && stock.Rows.Any(r => r.Name == name));
        stock.Selected = stock.Rows.Single(r => r.Name == name);
        var window = new Window { Width = 1366, Height = 768, Content = new StockView { DataContext = stock } };
        window.Show();
        var card = window.GetVisualDescendants().OfType<Border>().Single(b => b.Width == 380);
        Assert.True(card.IsEffectivelyVisible);
        Assert.InRange(card.TranslatePoint(new Point(card.Bounds.Width, 0), window)!.Value.X, 400, 1366); // beside the list, not cut off
        (add ? stock.SetAddingCommand : stock.SetRemovingCommand).Execute(null);
        (stock.AdjustQty, stock.Reason, stock.Note) = (qty, stock.Reasons.Single(r => r.Code == reason), note);
        // A successful adjustment must leave no error and close the adjust panel.
        await stock.AdjustCommand.ExecuteAsync(null);
        Assert.Null(stock.AdjustError);
        Assert.False(stock.AdjustOpen);
    }

    /// <summary>
    /// Waits for both rows and units, since the editor's unit picker is filled from the units list,
    /// then selects the named product.
    /// </summary>
    private static async Task<ProductsViewModel> OpenAsync(Till till, string name)
    {
        var products = till.Open<ProductsViewModel>("products");
        await Till.Until(() => products.Rows.Count > 0 && products.Units.Count > 0);
        await Select(products, name);
        return products;
    }

    /// <summary>
    /// Selecting a row opens the editor and loads the detail asynchronously. Waiting for the name
    /// to match avoids reading fields left over from an earlier product.
    /// </summary>
    private static async Task Select(ProductsViewModel products, string name)
    {
        products.Selected = products.Rows.Single(r => r.Name == name);
        await Till.Until(() => products.EditorOpen && !products.DetailLoading && products.Name == name);
    }

    /// <summary>
    /// Reads shop state under the gate and throws unless exactly one variation has the SKU.
    /// </summary>
    private static string Variation(Till till, string sku)
    {
        lock (till.State.Gate) return till.State.Shop.Products.SelectMany(p => p.Detail.Variations).Single(v => v.Sku == sku).Id;
    }

    /// <summary>A one-variation product with one in stock, as if made earlier in the back office.</summary>
    private static void Biscuit(ServerState s, int i)
    {
        // Two-digit numbering keeps each name and SKU unique across the 50 calls; callers hold the
        // gate while seeding.
        var t = s.Shop;
        var p = new Product { Detail = new ProductDetail { Id = s.NewId("prd"), Name = $"Biscuit {i:00}", Sku = $"BIS-{i:00}", UnitId = t.Units[0].Id, ManageStock = true, Version = 1 } };
        var v = new ProductVariation { Id = s.NewId("var"), Sku = p.Detail.Sku };
        p.Detail.Variations.Add(v);
        t.Products.Add(p);
        // Sells at 20 and costs 10, both tax-inclusive, so the stock test counts each biscuit's
        // single unit at 10.
        t.Price(p, v, "20", "10", includesTax: true);
        t.MoveStock(t.Warehouses[0].Id, v.Id, 1);
    }
}
